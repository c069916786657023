/*
 * Turns rows from the local database into an npMDO object graph, and reads value and name pairs
 * for lookup lists from the MDW table. GetMobileDataObject reads the MDO header row first. It then
 * reads the MDOPr properties; a DataGrid property also gets its sub-columns, row layout and grid
 * rules. After that it reads the MDOPrRule rules and the top-level MDOVLy layout items, and two
 * private recursive helpers fill in the nested layout items. Properties are built before rules and
 * layouts because those resolve their references by searching the finished property lists by OID.
 * Every query runs on the shared AppVALVIVIO.dbService.database and is disposed by its using
 * block.
 */
using System;
using System.Collections.Generic;
using mobileNSCoreLib;
using mobileNSCoreLib.Data;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Db;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Returns null when no MDO row has this OID. Otherwise the result's Layouts and Properties
        /// are non-null lists, possibly empty, while Rules stays null when no rule rows exist.
        /// </summary>
        public npMDO GetMobileDataObject(int OID)
        {
            npMDO retVal = null;

            // Columns are read by position, so the column order of the MDO table is part of the
            // contract; only the first matching row is used.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDO where OID = {0}", OID)))
            {
                if (dr.Read())
                {
                    // The .Value reads need columns 7 and 9 to hold a value, and a null in an enum
                    // column makes Enum.ToObject fail. Undefined numbers are not rejected: a
                    // stored 99 simply becomes (enumMDOType)99. Column 12 holds Base64 text, which
                    // is turned into bytes and handed to the IDeCompression service from
                    // DependencyService; that service's result is cast to string.
                    retVal = new npMDO()
                    {
                        OID = OID,
                        Title = dr.GetValueString(2),
                        Type = (enumMDOType)Enum.ToObject(typeof(enumMDOType), dr.GetValueInt32(3)),
                        GPSRequiredOnSave = dr.GetValueBool(7).Value,
                        DoDataSync = dr.GetValueBool(9).Value,
                        BeforeSaveSQL = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dr.GetValueString(12)))
                    };
                }
            }

            // With no header row the method returns null without running any child query.
            if (retVal != null)
            {
                // Layouts and Properties are created up front so callers of a found object get
                // empty lists rather than null. Rules, GridItems, RowLayout, GridRules and Items
                // are created lazily on their first row instead.
                retVal.Layouts = new List<npMDOLayoutViewItem>();
                retVal.Properties = new List<npMDOProperty>();

                // There is no ORDER BY here, so properties keep whatever order the database
                // returns.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOPr where MDO = {0}", retVal.OID)))
                {
                    while (dr.Read())
                    {
                        // Column 18 is skipped. OnChangeSQL is decoded from Base64 through
                        // IDeCompression just like BeforeSaveSQL, while FilterSQL is taken as
                        // plain text. MaxLength and GridRowHeigt use .Value, so those columns must
                        // not be null.
                        npMDOProperty p = new npMDOProperty() {
                            OID = dr.GetValueString(0),
                            DisplayName = dr.GetValueString(2),
                            DataType = (enumMobileDataObjectPropertyDataType)Enum.ToObject(typeof(enumMobileDataObjectPropertyDataType), dr.GetValueInt32(3)),
                            Field = (enumMobileDataObjectFieldName)Enum.ToObject(typeof(enumMobileDataObjectFieldName), dr.GetValueInt32(4)),
                            IsRequired = dr.GetValueBool(5).Value,
                            MaxLength = dr.GetValueInt32(6).Value,
                            DataViewID = dr.GetValueInt32(7),
                            ValueMember = (enumMobileDataViewField)Enum.ToObject(typeof(enumMobileDataViewField), dr.GetValueInt32(8)),
                            DisplayMember = (enumMobileDataViewField)Enum.ToObject(typeof(enumMobileDataViewField), dr.GetValueInt32(9)),
                            SelectedValue = dr.GetValueString(10),
                            AllowFileSelection = dr.GetValueBool(11).Value,
                            AllowMultiplePicture = dr.GetValueBool(12).Value,
                            DisplayFormat = dr.GetValueString(13),
                            DefaultValText = dr.GetValueString(14),
                            DefaultValNum = dr.GetValueDouble(15),
                            DefaultDate = dr.GetValueDateTime(16),
                            GridRowHeigt = dr.GetValueInt32(17).Value,
                            OnChangeSQL = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dr.GetValueString(19))),
                            FilterSQL = dr.GetValueString(20)
                        };

                        // A DataGrid property triggers three further queries while the MDOPr
                        // reader is still open. The sub-columns are loaded first because the row
                        // layout and the grid rules look their properties up in GridItems.
                        if (p.DataType == enumMobileDataObjectPropertyDataType.DataGrid)
                        {
                            // The property OID is a string, so it is quoted in the SQL text; the
                            // rows come back sorted by DataType descending.
                            using (IDbQuery dtGr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOPrGrd where MDOPr = '{0}' order by DataType desc",p.OID)))
                            {
                                while (dtGr.Read())
                                {
                                    // GridItems stays null for a grid with no sub-column rows.
                                    if (p.GridItems == null)
                                        p.GridItems = new List<npMDOProperty>();

                                    // This mapping differs from MDOPr. Column 12 is DisplayFormat
                                    // here rather than AllowMultiplePicture, IsFilterField comes
                                    // from 16, column 17 is skipped, and FilterSQL comes from 18.
                                    // OnChangeSQL and GridRowHeigt are not set.
                                    p.GridItems.Add(
                                        new npMDOProperty()
                                        {
                                            OID = dtGr.GetValueString(0),
                                            DisplayName = dtGr.GetValueString(2),
                                            DataType = (enumMobileDataObjectPropertyDataType)Enum.ToObject(typeof(enumMobileDataObjectPropertyDataType), dtGr.GetValueInt32(3)),
                                            Field = (enumMobileDataObjectFieldName)Enum.ToObject(typeof(enumMobileDataObjectFieldName), dtGr.GetValueInt32(4)),
                                            IsRequired = dtGr.GetValueBool(5).Value,
                                            MaxLength = dtGr.GetValueInt32(6).Value,
                                            DataViewID = dtGr.GetValueInt32(7),
                                            ValueMember = (enumMobileDataViewField)Enum.ToObject(typeof(enumMobileDataViewField), dtGr.GetValueInt32(8)),
                                            DisplayMember = (enumMobileDataViewField)Enum.ToObject(typeof(enumMobileDataViewField), dtGr.GetValueInt32(9)),
                                            SelectedValue = dtGr.GetValueString(10),
                                            AllowFileSelection = dtGr.GetValueBool(11).Value,
                                            DisplayFormat = dtGr.GetValueString(12),
                                            DefaultValText = dtGr.GetValueString(13),
                                            DefaultValNum = dtGr.GetValueDouble(14),
                                            DefaultDate = dtGr.GetValueDateTime(15),
                                            IsFilterField = dtGr.GetValueBool(16).Value,
                                            FilterSQL = dtGr.GetValueString(18)
                                        }
                                        );
                                }
                            }

                            // RowLayout is always non-null for a DataGrid property, even when no
                            // layout rows exist.
                            if (p.RowLayout == null)
                                p.RowLayout = new List<npMDOLayoutViewItem>();

                            // Only top-level items (ParentItem null) are read here, in
                            // VisibleIndex order; their children come from the recursive helper.
                            using (IDbQuery dtGrH = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOGrdFLayout where MDOPr = '{0}' and ParentItem is null order by VisibleIndex", p.OID)))
                            {
                                while (dtGrH.Read())
                                {
                                    // A layout row that names a property relies on p.GridItems
                                    // having been filled above; Find yields null when no
                                    // sub-column has that OID. In this table the caption sits at
                                    // column 5, one position earlier than in MDOVLy, and there is
                                    // no IsCardGroup.
                                    npMDOLayoutViewItem vi = new npMDOLayoutViewItem() {
                                        OID = dtGrH.GetValueString(0),
                                        Caption = dtGrH.GetValueString(5),
                                        Type = (enumMobileObjectViewLayoutObjectType)Enum.ToObject(typeof(enumMobileObjectViewLayoutObjectType), dtGrH.GetValueInt32(3)),
                                        Direction = (enumMobileObjectViewLayoutDirection)Enum.ToObject(typeof(enumMobileObjectViewLayoutDirection), dtGrH.GetValueInt32(4)),
                                        Property = dtGrH.GetValueString(2) != null ? p.GridItems.Find(x => x.OID == dtGrH.GetValueString(2)) : null,
                                        ShowCaption = dtGrH.GetValueBool(6).Value,
                                        HLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dtGrH.GetValueInt32(9)),
                                        VLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dtGrH.GetValueInt32(10)),
                                        Width = dtGrH.GetValueInt32(11),
                                        CaptionLocation = dtGrH.GetValueInt32(12).Value
                                    };
                                    // The whole subtree of vi is loaded before vi is appended, so
                                    // each item is complete when it joins RowLayout.
                                    GetMDOGridFieldLayoutParentItems(p.OID, vi, p.GridItems);
                                    p.RowLayout.Add(vi);
                                }
                            }

                            // Grid rules refer only to the grid's own sub-columns, so this query
                            // must come after GridItems is built.
                            using (IDbQuery dtR = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOGrdFRule where MDOPr = '{0}'", p.OID)))
                            {
                                while (dtR.Read())
                                {
                                    if (p.GridRules == null)
                                        p.GridRules = new List<npMDORule>();

                                    // Target and source properties are matched by OID against
                                    // GridItems; a non-null OID with no match gives null. Column
                                    // 12 is skipped, and SqlString is Base64 text decoded through
                                    // IDeCompression.
                                    p.GridRules.Add(
                                        new npMDORule()
                                        {
                                            OID = dtR.GetValueString(0),
                                            Method = (enumMobileDataObjectPropertyRuleMethod)Enum.ToObject(typeof(enumMobileDataObjectPropertyRuleMethod), dtR.GetValueInt32(2)),
                                            Function = (enumMobileDataObjectRuleOperator)Enum.ToObject(typeof(enumMobileDataObjectRuleOperator), dtR.GetValueInt32(3)),
                                            Action = (enumMobileDataObjectRuleAction)Enum.ToObject(typeof(enumMobileDataObjectRuleAction), dtR.GetValueInt32(4)),
                                            SourceValue = (enumMobileDataObjectPropertyRuleSourceValue)Enum.ToObject(typeof(enumMobileDataObjectPropertyRuleSourceValue), dtR.GetValueInt32(5)),
                                            TargetProperty = dtR.GetValueString(6) != null ? p.GridItems.Find(x=>x.OID == dtR.GetValueString(6)): null,
                                            SourceProperty = dtR.GetValueString(7) != null ? p.GridItems.Find(x => x.OID == dtR.GetValueString(7)) : null,
                                            SourceProperty2 = dtR.GetValueString(8) != null ? p.GridItems.Find(x => x.OID == dtR.GetValueString(8)) : null,
                                            Value = dtR.GetValueString(9),
                                            Value2 = dtR.GetValueString(10),
                                            Message = dtR.GetValueString(11),
                                            SqlString = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dtR.GetValueString(13)))
                                        }
                                        );
                                }
                            }
                        }

                        // The property is added only once its grid data is complete, so the later
                        // rule and layout lookups by OID can find it.
                        retVal.Properties.Add(p);
                    }
                }

                // These rules resolve their properties against the top-level retVal.Properties
                // only. A grid sub-column OID here would not be found and would yield null.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOPrRule where MDO = {0}", retVal.OID)))
                {
                    while (dr.Read())
                    {
                        if (retVal.Rules == null)
                            retVal.Rules = new List<npMDORule>();

                        retVal.Rules.Add(
                            new npMDORule()
                            {
                                OID = dr.GetValueString(0),
                                Method = (enumMobileDataObjectPropertyRuleMethod)Enum.ToObject(typeof(enumMobileDataObjectPropertyRuleMethod), dr.GetValueInt32(2)),
                                Function = (enumMobileDataObjectRuleOperator)Enum.ToObject(typeof(enumMobileDataObjectRuleOperator), dr.GetValueInt32(3)),
                                Action = (enumMobileDataObjectRuleAction)Enum.ToObject(typeof(enumMobileDataObjectRuleAction), dr.GetValueInt32(4)),
                                SourceValue = (enumMobileDataObjectPropertyRuleSourceValue)Enum.ToObject(typeof(enumMobileDataObjectPropertyRuleSourceValue), dr.GetValueInt32(5)),
                                TargetProperty = dr.GetValueString(6) != null ? retVal.Properties.Find(x => x.OID == dr.GetValueString(6)) : null,
                                SourceProperty = dr.GetValueString(7) != null ? retVal.Properties.Find(x => x.OID == dr.GetValueString(7)) : null,
                                SourceProperty2 = dr.GetValueString(8) != null ? retVal.Properties.Find(x => x.OID == dr.GetValueString(8)) : null,
                                Value = dr.GetValueString(9),
                                Value2 = dr.GetValueString(10),
                                Message = dr.GetValueString(11),
                                SqlString = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dr.GetValueString(13)))
                            }
                            );
                    }
                }

                // Top-level layout items of the object in VisibleIndex order; deeper levels are
                // filled by GetMDOLayoutParentItems.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOVLy where MDO = {0} and ParentItem is null order by VisibleIndex", retVal.OID)))
                {
                    while (dr.Read())
                    {
                        // For MDOVLy the caption is column 6 and IsCardGroup column 5, so every
                        // later column sits one position further on than in MDOGrdFLayout.
                        npMDOLayoutViewItem vi = new npMDOLayoutViewItem()
                        {
                            OID = dr.GetValueString(0),
                            Caption = dr.GetValueString(6),
                            Type = (enumMobileObjectViewLayoutObjectType)Enum.ToObject(typeof(enumMobileObjectViewLayoutObjectType), dr.GetValueInt32(3)),
                            Direction = (enumMobileObjectViewLayoutDirection)Enum.ToObject(typeof(enumMobileObjectViewLayoutDirection), dr.GetValueInt32(4)),
                            Property = dr.GetValueString(2) != null ? retVal.Properties.Find(x => x.OID == dr.GetValueString(2)) : null,
                            IsCardGroup = dr.GetValueBool(5).Value,
                            ShowCaption = dr.GetValueBool(7).Value,
                            HLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dr.GetValueInt32(10)),
                            VLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dr.GetValueInt32(11)),
                            Width = dr.GetValueInt32(12),
                            CaptionLocation = dr.GetValueInt32(13).Value
                        };

                        // The children are loaded against the same top-level property list before
                        // the item is appended.
                        GetMDOLayoutParentItems(retVal.OID, vi, retVal.Properties);

                        retVal.Layouts.Add(vi);
                    }

                }
            }

            return retVal;
        }

        /// <summary>
        /// Loads the children of layout whose ParentItem equals layout.OID, depth first: each
        /// child's subtree is read before that child is appended. The recursion ends at items
        /// without children, so ParentItem links must form a tree. Each level keeps its reader open
        /// while the deeper levels run, so the number of open readers grows with the tree depth.
        /// </summary>
        private void GetMDOLayoutParentItems(int OID, npMDOLayoutViewItem layout, List<npMDOProperty> properties)
        {
            // The object OID is an int and goes in unquoted, while the layout OID is a string and
            // goes in quoted.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOVLy where MDO = {0} and ParentItem = '{1}' order by VisibleIndex", OID, layout.OID)))
            {
                while (dr.Read())
                {
                    // Items stays null on leaf items, so consumers of the tree meet null rather
                    // than an empty list there.
                    if (layout.Items == null)
                        layout.Items = new List<npMDOLayoutViewItem>();

                    // The column mapping matches the top-level MDOVLy read in GetMobileDataObject;
                    // a change to one belongs in both.
                    npMDOLayoutViewItem vi = new npMDOLayoutViewItem()
                    {
                        OID = dr.GetValueString(0),
                        Caption = dr.GetValueString(6),
                        Type = (enumMobileObjectViewLayoutObjectType)Enum.ToObject(typeof(enumMobileObjectViewLayoutObjectType), dr.GetValueInt32(3)),
                        Direction = (enumMobileObjectViewLayoutDirection)Enum.ToObject(typeof(enumMobileObjectViewLayoutDirection), dr.GetValueInt32(4)),
                        Property = dr.GetValueString(2) != null ? properties.Find(x => x.OID == dr.GetValueString(2)) : null,
                        IsCardGroup = dr.GetValueBool(5).Value,
                        ShowCaption = dr.GetValueBool(7).Value,
                        HLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dr.GetValueInt32(10)),
                        VLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dr.GetValueInt32(11)),
                        Width = dr.GetValueInt32(12),
                        CaptionLocation = dr.GetValueInt32(13).Value
                    };

            GetMDOLayoutParentItems(OID, vi, properties);

            layout.Items.Add(vi);
                }
            }
        }

        /// <summary>
        /// Works like GetMDOLayoutParentItems but on MDOGrdFLayout, keyed by the grid property's
        /// string OID. It resolves properties against that grid's sub-columns.
        /// </summary>
        private void GetMDOGridFieldLayoutParentItems(string OID, npMDOLayoutViewItem layout, List<npMDOProperty> properties)
        {
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDOGrdFLayout where MDOPr = '{0}' and ParentItem = '{1}' order by VisibleIndex", OID, layout.OID)))
            {
                while (dr.Read())
                {
                    if (layout.Items == null)
                        layout.Items = new List<npMDOLayoutViewItem>();

                    // The column positions match the top-level grid layout read: the caption is at
                    // 5 and there is no IsCardGroup.
                    npMDOLayoutViewItem vi = new npMDOLayoutViewItem()
                    {
                        OID = dr.GetValueString(0),
                        Caption = dr.GetValueString(5),
                        Type = (enumMobileObjectViewLayoutObjectType)Enum.ToObject(typeof(enumMobileObjectViewLayoutObjectType), dr.GetValueInt32(3)),
                        Direction = (enumMobileObjectViewLayoutDirection)Enum.ToObject(typeof(enumMobileObjectViewLayoutDirection), dr.GetValueInt32(4)),
                        Property = dr.GetValueString(2) != null ? properties.Find(x => x.OID == dr.GetValueString(2)) : null,
                        ShowCaption = dr.GetValueBool(6).Value,
                        HLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dr.GetValueInt32(9)),
                        VLayout = (enumMobileObjectViewLayoutOption)Enum.ToObject(typeof(enumMobileObjectViewLayoutOption), dr.GetValueInt32(10)),
                        Width = dr.GetValueInt32(11),
                        CaptionLocation = dr.GetValueInt32(12).Value
                    };

                    GetMDOGridFieldLayoutParentItems(OID, vi, properties);

                    layout.Items.Add(vi);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when nothing matches. InnerSql from MDWInfo picks the mode:
        /// without "@@" it adds an extra clause to the MDW query, and with "@@" it replaces that
        /// query entirely.
        /// </summary>
        public List<npMDOLookup> GetMDOLookupDataEx(int MDW, string displayMember, string valueMember)
        {
            List<npMDOLookup> retVal = new List<npMDOLookup>();

            string innerSql = "";
            // When MDWInfo has no row for MDW, innerSql stays "" and the plain MDW query runs
            // without an extra clause.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select InnerSql from MDWInfo where OID = {0}", MDW)))
            {
                if (dr.Read())
                {
                    // Convert.ToString returns a string argument unchanged, so a null column
                    // reaches the ?? and becomes "".
                    innerSql = Convert.ToString(dr.GetValueString(0)) ?? "";
                }
            }

            // Placeholders are filled from the object stored under "CST" in
            // Application.Current.Properties. If that value is not an NSCurrAcc, `as` gives null
            // and the placeholders stay as written. For example, with pnt.OID 42 the text "and P =
            // #POINT#" becomes "and P = 42". "#POINTCODE#" does not contain "#POINT#", so the
            // order of the two replacements does not matter.
            if (innerSql.Length > 0) {
                teltaRia.Core.Objects.NSCurrAcc pnt = (Application.Current.Properties["CST"] as teltaRia.Core.Objects.NSCurrAcc);
                if (pnt != null) {
                    innerSql = innerSql.Replace("#POINT#", pnt.OID.ToString());
                    innerSql = innerSql.Replace("#POINTCODE#", pnt.Code.ToString());
                }
            }

            // Without "@@", innerSql is appended after the ViewOID filter. With it, innerSql runs
            // alone as a full statement, and MDW, displayMember and valueMember go unused.
            if (innerSql.IndexOf("@@") == -1) {
                // The member names are inserted as raw column text, and the display value is cast
                // to nvarchar(255). innerSql becomes part of the format string itself, so any
                // brace in it is parsed by string.Format.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select " + valueMember + ",CAST(" + displayMember + " as nvarchar(255)) from MDW where ViewOID={0} " + innerSql, MDW))) {
                    while (dr.Read()) {
                        // The value column lands in OID and the display column in Name, matching
                        // the select order.
                        retVal.Add(new npMDOLookup()
                        {
                            OID = dr.GetValueString(0),
                            Name = dr.GetValueString(1)
                        }
                            );
                    }
                }
            } else {
                // Every "@@" is removed wherever it occurs. For example, "@@select A, B from T"
                // becomes "select A, B from T", which must return the value first and the text
                // second.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(innerSql.Replace("@@", ""))) {
                    while (dr.Read()) {
                        retVal.Add(new npMDOLookup()
                        {
                            OID = dr.GetValueString(0),
                            Name = dr.GetValueString(1)
                        }
                            );
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Behaves like GetMDOLookupDataEx, but also appends criteriaString and turns backticks
        /// into single quotes in the non-"@@" branch.
        /// </summary>
        public List<npMDOLookup> GetMDOLookupData(int MDW, string criteriaString, string displayMember, string valueMember)
        {
            List<npMDOLookup> retVal = new List<npMDOLookup>();

            string innerSql = "";
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select InnerSql from MDWInfo where OID = {0}",MDW)))
            {         
                if (dr.Read()) {
                    innerSql = Convert.ToString(dr.GetValueString(0)) ?? "";
                }
            }

            if (innerSql.Length > 0) {
                teltaRia.Core.Objects.NSCurrAcc pnt = (Application.Current.Properties["CST"] as teltaRia.Core.Objects.NSCurrAcc);
                if (pnt != null) {
                    innerSql = innerSql.Replace("#POINT#", pnt.OID.ToString());
                    innerSql = innerSql.Replace("#POINTCODE#", pnt.Code.ToString());
                }
            }

            if (innerSql.IndexOf("@@") == -1) {

                // A null or empty criteriaString adds nothing to the query.
                string criteria = "";
                if (!String.IsNullOrEmpty(criteriaString)) {
                    // Backticks stand in for quotes: " and Code = `A1`" becomes " and Code =
                    // 'A1'".
                    criteria = criteriaString.Replace("`","'");
                }

                // The order is ViewOID filter, then innerSql, then criteria, joined with no added
                // spaces, so criteria must carry its own leading space and keyword. Both strings
                // pass through string.Format as part of the format string.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select " + valueMember + ",CAST(" + displayMember + " as nvarchar(255)) from MDW where ViewOID={0} " + innerSql.Replace("`","'") + criteria, MDW)))
                {
                    while (dr.Read())
                    {
                        retVal.Add(new npMDOLookup()
                        {
                            OID = dr.GetValueString(0),
                            Name = dr.GetValueString(1)
                        }
                            );
                    }
                }
            } else {
                // The "@@" branch ignores criteriaString and does not replace backticks in
                // innerSql.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(innerSql.Replace("@@",""))) {
                    while (dr.Read()) {
                        retVal.Add(new npMDOLookup() {
                            OID = dr.GetValueString(0),
                            Name = dr.GetValueString(1)
                        });
                    }
                }
            }
            return retVal;
        }
        /// <summary>
        /// Fetches one MDW row by its OID, without MDWInfo, placeholders or CAST. Returns null when
        /// no row matches.
        /// </summary>
        public npMDOLookup GetMDOLookupDataRecord(int MDW, string displayMember, string valueMember, string OID)
        {
            npMDOLookup retVal = null;

            // Single quotes in OID are doubled so the value fits the quoted literal: "O'B" becomes
            // "O''B". A null OID becomes null through ?. and string.Format renders it as empty,
            // giving OID = ''.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select " + valueMember + "," + displayMember + " from MDW where ViewOID={0} and OID = '{1}' ", MDW, OID?.Replace("'", "''"))))
            {
                // Every matching row overwrites retVal, so when several rows share the OID the
                // last one read is returned.
                while (dr.Read())
                {
                    retVal = new npMDOLookup()
                    {
                        OID = dr.GetValueString(0),
                        Name = dr.GetValueString(1)
                    };
                }
            }


            return retVal;
        }
    }
}

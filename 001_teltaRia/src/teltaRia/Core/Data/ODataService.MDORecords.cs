/*
 * Reads form and work-order data for the active company and account from the local database and
 * turns query rows into MDOData, NSWorkOrder and lookup objects. Every method opens its own query
 * through AppVALVIVIO.dbService.database and reads rows by column position. Values are spliced
 * into the SQL text with string.Format. Company and account context come from
 * Application.Current.Properties under the keys "ACMP" and "CST", so those entries are read as the
 * queries are built. Several stored texts (list template, work-order description, rule SQL) are
 * Base64 of a compressed payload and are unpacked through the platform IDeCompression service. The
 * grid and page loaders also pull attached photos, and the page loader signatures, with further
 * queries per record.
 */
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {

        /// <summary>
        /// Builds the rows of a form grid. The view's stored SQL fragment from MDWInfo is appended
        /// to a base query that left-joins each view row in MDW to its saved EMDOData values for
        /// the given master and layout tab, so every view row yields an item even when nothing has
        /// been saved yet. criteriasql is appended after the view fragment. Items come back in read
        /// order, numbered from 1 in Index.
        /// </summary>
        public List<MDOData> GetMDOGridData(int MDW, string criteriasql, string masterOID, string tabLayoutOID, npMDOProperty gridProperty)
        {
            List<MDOData> list = new List<MDOData>();
            // Running row number that starts at 1; it is copied into each item's Index and then
            // incremented.
            int HL = 1;
            string sql = "";
            // Only the first MDWInfo row is used; when there is none, sql stays "" and the base
            // query runs with no extra filter.
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
               string.Format("select InnerSql from MDWInfo where OID = {0}", MDW)))
            {
                 if (dq.Read())
                {
                    // Stored SQL writes single quotes as backticks, and they are turned back into
                    // quotes here; a null value becomes "".
                    sql = (Convert.ToString(dq.GetValueString(0)) ?? "").Replace("`", "'");
                 
                }
            }

            // Placeholder substitution only happens when a view fragment exists.
            if (sql.Length > 0)
            {
                // With no account in the "CST" property, the #POINT# and #POINTCODE# placeholders
                // stay in the SQL text unchanged.
                NSCurrAcc currAcc = Application.Current.Properties["CST"] as NSCurrAcc;
                if (currAcc != null)
                {
                    sql = sql.Replace("#POINT#", currAcc.OID.ToString());
                    sql = sql.Replace("#POINTCODE#", currAcc.Code.ToString());
                }
            }

            string extraCondition = "";
            if (!string.IsNullOrEmpty(criteriasql))
            {
                // Uses the same backtick-to-quote convention as the stored fragment; an empty or
                // null criteria adds nothing.
                extraCondition = criteriasql.Replace("`", "'");
            }

            // Example: MDW 5, masterOID "M1", tab "T1", fragment " and mv.Active = 1" and no
            // criteria give the join text followed by "where mv.ViewOID = 5  and mv.Active = 1 ".
            // Quotes inside the two IDs are doubled so they stay within their quoted literals.
            string Isql = string.Format(
                @"select mv.*, md.*  from MDW mv    left join EMDOData md on (md.Master = '{1}' and MDOLayoutTab = '{2}' and md.KeyOID = mv.OID)  where mv.ViewOID = {0} " + sql + " " + extraCondition,
                MDW, masterOID?.Replace("'", "''"), tabLayoutOID?.Replace("'", "''"));
            // A fragment containing "@@" is a complete query on its own. It replaces the whole
            // generated statement, with "@@" stripped, so the ViewOID filter, the EMDOData join
            // and criteriasql are all dropped. It still has to return columns in the positions
            // read below.
            if (sql.IndexOf("@@") != -1)
                Isql = sql.Replace("@@", "");

            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
                Isql))
            {
                // Column positions follow "mv.*, md.*": the view's own columns come first and the
                // joined EMDOData columns after them, so every index below depends on the column
                // order of both tables.
                MDOData gr;
                while (dq.Read())
                {

                    // A fresh grid item is made for each row; IsRowChanged starts false and is
                    // decided later from column 22.
                    gr = new MDOData();
                    gr.IsGridItem = true;
                    gr.IsRowChanged = false;
                    gr.LayoutOID = tabLayoutOID;
                    gr.GridProperty = gridProperty;

                    gr.OID = dq.GetValueString(0);
                    gr.StaticText1 = dq.GetValueString(2);
                    gr.StaticText2 = dq.GetValueString(3);
                    gr.StaticText3 = dq.GetValueString(4);
                    gr.StaticText4 = dq.GetValueString(5);
                    gr.StaticText5 = dq.GetValueString(6);
                    gr.StaticText6 = dq.GetValueString(7);
                    // A missing number becomes 0 and, below, a missing date becomes 1 January
                    // 1900, so view columns always arrive filled in.
                    gr.StaticNumeric1 = !dq.GetValueDouble(8).HasValue ? 0 : dq.GetValueDouble(8).Value;
                    gr.StaticNumeric2 = !dq.GetValueDouble(9).HasValue ? 0 : dq.GetValueDouble(9).Value;
                    gr.StaticNumeric3 = !dq.GetValueDouble(10).HasValue ? 0 : dq.GetValueDouble(10).Value;
                    gr.StaticNumeric4 = !dq.GetValueDouble(11).HasValue ? 0 : dq.GetValueDouble(11).Value;
                    gr.StaticNumeric5 = !dq.GetValueDouble(12).HasValue ? 0 : dq.GetValueDouble(12).Value;
                    gr.StaticNumeric6 = !dq.GetValueDouble(13).HasValue ? 0 : dq.GetValueDouble(13).Value;

                    gr.StaticDate1 = !dq.GetValueDateTime(14).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(14).Value;
                    gr.StaticDate2 = !dq.GetValueDateTime(15).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(15).Value;
                    gr.StaticDate3 = !dq.GetValueDateTime(16).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(16).Value;
                    gr.StaticDate4 = !dq.GetValueDateTime(17).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(17).Value;
                    gr.StaticDate5 = !dq.GetValueDateTime(18).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(18).Value;

                    // From here the values come from the joined EMDOData part of the row. With no
                    // saved record they are all null and fall back to 0, 1900-01-01, null strings
                    // or false.
                    gr.Numeric1 = dq.GetValueDouble(23).HasValue ? dq.GetValueDouble(23).Value : 0;
                    gr.Numeric2 = dq.GetValueDouble(24).HasValue ? dq.GetValueDouble(24).Value : 0;
                    gr.Numeric3 = dq.GetValueDouble(25).HasValue ? dq.GetValueDouble(25).Value : 0;
                    gr.Numeric4 = dq.GetValueDouble(26).HasValue ? dq.GetValueDouble(26).Value : 0;
                    gr.Numeric5 = dq.GetValueDouble(27).HasValue ? dq.GetValueDouble(27).Value : 0;
                    gr.Numeric6 = dq.GetValueDouble(28).HasValue ? dq.GetValueDouble(28).Value : 0;

                    gr.Date1 = !dq.GetValueDateTime(29).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(29).Value;
                    gr.Date2 = !dq.GetValueDateTime(30).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(30).Value;
                    gr.Date3 = !dq.GetValueDateTime(31).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(31).Value;
                    gr.Date4 = !dq.GetValueDateTime(32).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(32).Value;
                    gr.Date5 = !dq.GetValueDateTime(33).HasValue ? new DateTime(1900, 1, 1) : dq.GetValueDateTime(33).Value;

                    gr.Text1 = dq.GetValueString(34);
                    gr.Text2 = dq.GetValueString(35);
                    gr.Text3 = dq.GetValueString(36);
                    gr.Text4 = dq.GetValueString(37);
                    gr.Text5 = dq.GetValueString(38);
                    gr.Text6 = dq.GetValueString(39);
                    gr.Note1 = dq.GetValueString(40);
                    gr.Note2 = dq.GetValueString(41);
                    gr.Note3 = dq.GetValueString(42);
                    gr.LookupOID1 = dq.GetValueString(43);
                    gr.LookupOID2 = dq.GetValueString(44);
                    gr.LookupOID3 = dq.GetValueString(45);
                    gr.LookupOID4 = dq.GetValueString(46);
                    gr.LookupOID5 = dq.GetValueString(47);
                    gr.LookupOID6 = dq.GetValueString(49);
                    gr.LookupOID7 = dq.GetValueString(50);
                    gr.LookupOID8 = dq.GetValueString(51);
                    gr.LookupOID9 = dq.GetValueString(52);
                    gr.LookupOID10 = dq.GetValueString(53);
                    // A bool is true only when the column actually holds true; null counts as
                    // false.
                    gr.Bool1 = dq.GetValueBool(54).HasValue && dq.GetValueBool(54).Value == true ? true : false;
                    gr.Bool2 = dq.GetValueBool(55).HasValue && dq.GetValueBool(55).Value == true ? true : false;
                    gr.Bool3 = dq.GetValueBool(56).HasValue && dq.GetValueBool(56).Value == true ? true : false;
                    gr.Bool4 = dq.GetValueBool(57).HasValue && dq.GetValueBool(57).Value == true ? true : false;
                    gr.Bool5 = dq.GetValueBool(58).HasValue && dq.GetValueBool(58).Value == true ? true : false;
                    gr.Bool6 = dq.GetValueBool(59).HasValue && dq.GetValueBool(59).Value == true ? true : false;
                    gr.LookupOID11 = dq.GetValueString(60);
                    gr.LookupOID12 = dq.GetValueString(61);
                    gr.Numeric7 = dq.GetValueDouble(62).HasValue ? dq.GetValueDouble(62).Value : 0;
                    gr.Numeric8 = dq.GetValueDouble(63).HasValue ? dq.GetValueDouble(63).Value : 0;
                    gr.Numeric9 = dq.GetValueDouble(64).HasValue ? dq.GetValueDouble(64).Value : 0;
                    gr.Numeric10 = dq.GetValueDouble(65).HasValue ? dq.GetValueDouble(65).Value : 0;
                    gr.Numeric11 = dq.GetValueDouble(66).HasValue ? dq.GetValueDouble(66).Value : 0;
                    gr.Numeric12 = dq.GetValueDouble(67).HasValue ? dq.GetValueDouble(67).Value : 0;
                    gr.Text7 = dq.GetValueString(68);
                    gr.Text8 = dq.GetValueString(69);
                    gr.Text9 = dq.GetValueString(70);
                    gr.Text10 = dq.GetValueString(71);

                    // Always a non-null collection; it stays empty when the row has no saved
                    // record or no photos.
                    gr.PictureDataList = new ObservableCollection<MDODataPhoto>();
                    // Column 19 is the joined record's key; an empty value means no saved EMDOData
                    // row matched this view row.
                    var MDODataOID = dq.GetValueString(19);
                    if (!string.IsNullOrEmpty(MDODataOID))
                    {
                        // Runs one extra query for each grid row that has a saved record.
                        using (IDbQuery dqp = AppVALVIVIO.dbService.database.CreateQuery(
                            string.Format(@"select Data, MemberID from EMDODataPhotos where MDOData = '{0}' ", MDODataOID)))
                        {
                            while (dqp.Read())
                            {
                                gr.PictureDataList.Add(new MDODataPhoto() { Photo = dqp.GetValueString(0),MemberID = dqp.GetValueString(1)});
                            }
                        }
                    }
                    // A non-empty value in column 22 marks the row as changed, overriding the
                    // false set when the item was created.
                    var ur = dq.GetValueString(22);
                    if (!string.IsNullOrEmpty(ur))
                    {
                        gr.IsRowChanged = true;
                    }
                    else gr.IsRowChanged = false;
                    gr.Index = HL;
                    list.Add(gr);
                    HL++;
                }
            }
            return list;

        }
        /// <summary>
        /// Loads the single saved record of a form page for a master and layout tab. When none
        /// exists, a new MDOData is returned as constructed. When one exists, its fields, photos
        /// and signatures are filled in, and only the first matching row is read.
        /// </summary>
        public MDOData GetMDOPageData(string masterOID, string tabLayoutOID)
        {
            MDOData page = new MDOData();
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
          string.Format("select * from EMDOData where Master = '{0}' and  MDOLayoutTab = '{1}' ", masterOID?.Replace("'", "''"), tabLayoutOID?.Replace("'", "''"))))
            {

                // IsRecordExists marks the returned page as backed by a stored row.
                if (dq.Read())
                {
                    page.IsRecordExists = true;
                    page.OID = dq.GetValueString(0);

                    // Numeric and bool columns are read through .Value, so a stored record is
                    // expected to hold non-null numbers and bools in these columns.
                    page.Numeric1 = (double)dq.GetValueDouble(4).Value;
                    page.Numeric2 = (double)dq.GetValueDouble(5).Value;
                    page.Numeric3 = (double)dq.GetValueDouble(6).Value;
                    page.Numeric4 = (double)dq.GetValueDouble(7).Value;
                    page.Numeric5 = (double)dq.GetValueDouble(8).Value;
                    page.Numeric6 = (double)dq.GetValueDouble(9).Value;

                    // A null date keeps whatever default the new MDOData already had, unlike the
                    // grid loader, which uses 1900-01-01.
                    page.Date1 = !dq.GetValueDateTime(10).HasValue ? page.Date1 : dq.GetValueDateTime(10).Value;
                    page.Date2 = !dq.GetValueDateTime(11).HasValue ? page.Date2 : dq.GetValueDateTime(11).Value;
                    page.Date3 = !dq.GetValueDateTime(12).HasValue ? page.Date3 : dq.GetValueDateTime(12).Value;
                    page.Date4 = !dq.GetValueDateTime(13).HasValue ? page.Date4 : dq.GetValueDateTime(13).Value;
                    page.Date5 = !dq.GetValueDateTime(14).HasValue ? page.Date5 : dq.GetValueDateTime(14).Value;

                    page.Text1 = dq.GetValueString(15);
                    page.Text2 = dq.GetValueString(16);
                    page.Text3 = dq.GetValueString(17);
                    page.Text4 = dq.GetValueString(18);
                    page.Text5 = dq.GetValueString(19);
                    page.Text6 = dq.GetValueString(20);
                    page.Note1 = dq.GetValueString(21);
                    page.Note2 = dq.GetValueString(22);
                    page.Note3 = dq.GetValueString(23);
                    page.LookupOID1 = dq.GetValueString(24);
                    page.LookupOID2 = dq.GetValueString(25);
                    page.LookupOID3 = dq.GetValueString(26);
                    page.LookupOID4 = dq.GetValueString(27);
                    page.LookupOID5 = dq.GetValueString(28);
                    page.LookupOID6 = dq.GetValueString(30);
                    page.LookupOID7 = dq.GetValueString(31);
                    page.LookupOID8 = dq.GetValueString(32);
                    page.LookupOID9 = dq.GetValueString(33);
                    page.LookupOID10 = dq.GetValueString(34);
                    page.Bool1 = dq.GetValueBool(35).Value;
                    page.Bool2 = dq.GetValueBool(36).Value;
                    page.Bool3 = dq.GetValueBool(37).Value;
                    page.Bool4 = dq.GetValueBool(38).Value;
                    page.Bool5 = dq.GetValueBool(39).Value;
                    page.Bool6 = dq.GetValueBool(40).Value;
                    page.LookupOID11 = dq.GetValueString(41);
                    page.LookupOID12 = dq.GetValueString(42);
                    page.Numeric7 = (double)dq.GetValueDouble(43).Value;
                    page.Numeric8 = (double)dq.GetValueDouble(44).Value;
                    page.Numeric9 = (double)dq.GetValueDouble(45).Value;
                    page.Numeric10 = (double)dq.GetValueDouble(46).Value;
                    page.Numeric11 = (double)dq.GetValueDouble(47).Value;
                    page.Numeric12 = (double)dq.GetValueDouble(48).Value;
                    page.Text7 = dq.GetValueString(49);
                    page.Text8 = dq.GetValueString(50);
                    page.Text9 = dq.GetValueString(51);
                    page.Text10 = dq.GetValueString(52);

                    // Text and note fields are normalised from null to "", so callers get empty
                    // strings for unset values.
                    if (page.Text1 == null)
                        page.Text1 = "";
                    if (page.Text2 == null)
                        page.Text2 = "";
                    if (page.Text3 == null)
                        page.Text3 = "";
                    if (page.Text4 == null)
                        page.Text4 = "";
                    if (page.Text5 == null)
                        page.Text5 = "";
                    if (page.Text6 == null)
                        page.Text6 = "";
                    if (page.Text7 == null)
                        page.Text7 = "";
                    if (page.Text8 == null)
                        page.Text8 = "";
                    if (page.Text9 == null)
                        page.Text9 = "";
                    if (page.Text10 == null)
                        page.Text10 = "";

                    if (page.Note1 == null)
                        page.Note1 = "";
                    if (page.Note2 == null)
                        page.Note2 = "";
                    if (page.Note3 == null)
                        page.Note3 = "";


                    // SignList is created before the query, so it is non-null whenever a record
                    // was found, even with no signatures.
                    page.SignList = new ObservableCollection<MDODataSign>();

                    using (IDbQuery dqp = AppVALVIVIO.dbService.database.CreateQuery(
                  string.Format(@"select Data from EMDODataPhotos where MDOData = '{0}' ", page.OID)))
                    {
                        while (dqp.Read())
                        {
                            // PhotoList is only created when the first photo row arrives; with no
                            // photos it stays as the new MDOData had it.
                            if (page.PhotoList == null)
                                page.PhotoList = new ObservableCollection<MDODataPhoto>();

                            // Each photo is decoded from Base64 and shrunk to 128 by 128 through
                            // the platform's IImageResize service. Photo keeps the full Base64
                            // text, while Source shows the small copy.
                            var img = DependencyService.Get<IImageResize>();
                            byte[] resizes = img.ResizeImage(Convert.FromBase64String(dqp.GetValueString(0)), 128, 128);

                            // resizes is declared inside the loop, so each lambda captures its own
                            // byte array. ImageSource.FromStream calls the lambda for a new
                            // MemoryStream whenever the image is loaded.
                            page.PhotoList.Add(new MDODataPhoto()
                            {
                                Photo = dqp.GetValueString(0),
                                Source = ImageSource.FromStream(() => new System.IO.MemoryStream(resizes))
                            });
                        }
                    }

                    // Each signature is read as stored text, a Base64 copy and the ID of the
                    // control it belongs to.
                    using (IDbQuery dqp = AppVALVIVIO.dbService.database.CreateQuery(
                    string.Format(@"select Data, DataBase64, SignControlID from EMDODataSigns where MDOData = '{0}' ", page.OID)))
                    {
                        while (dqp.Read())
                        {
                            if (page.SignList == null)
                                page.SignList = new ObservableCollection<MDODataSign>();

                            page.SignList.Add(new MDODataSign()
                            {
                                Photo = dqp.GetValueString(0),
                                PhotoBase64 = dqp.GetValueString(1),
                                ControlID = dqp.GetValueString(2),
                            });
                        }
                    }


                }
            }
            return page;
        }
        /// <summary>
        /// Returns the AllowMultipleEnteries flag of the MDO, or false when the MDO row is missing.
        /// The flag is read through .Value, so a found row is expected to hold a non-null value.
        /// </summary>
        public bool IsMDOMultipleRecordAllowd(int MDO)
        {
            bool isAllowd = false;
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
              string.Format("select AllowMultipleEnteries from MDO where OID = {0} ", MDO)))
            {
                if (dq.Read())
                {
                    isAllowd = dq.GetValueBool(0).Value;

                }
            }
            return isAllowd;
        }



        /// <summary>
        /// Finds the EMDODataMaster key for an MDO in the active company. When workOrder is given
        /// it matches on the work order's VisitID, otherwise on the current account. When nothing
        /// matches, a new GUID string is returned. This method does not store that key, so until a
        /// master row is written each call yields a different one.
        /// </summary>
        public string GetMDOInitialMasterKey(int MDO, NSCurrAcc currAcc, string workOrder)
        {
            string masterKeyOID = "";
            if (!string.IsNullOrEmpty(workOrder))
            {
                using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
                  string.Format("select OID from EMDODataMaster where MDO = {0} and VisitID = '{1}' and Company = {2} ", MDO, workOrder.Replace("'", "''"), (Application.Current.Properties["ACMP"]as NSCompany).OID)))
                {
                    if (dq.Read())
                    {
                        masterKeyOID = dq.GetValueString(0);
                    }
                }
            }
            else
            {
                using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
                   string.Format("select OID from EMDODataMaster where MDO = {0} and CurrAcc {1} and Company = {2} ", 
                   MDO, (currAcc == null ? "is null" : "=" + currAcc.OID), (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {
                    if (dq.Read())
                    {
                        masterKeyOID = dq.GetValueString(0);
                    }
                }

            }
            // A fresh GUID string is the fallback when neither lookup path found a master row.
            if (string.IsNullOrEmpty(masterKeyOID))
            {
                masterKeyOID = Guid.NewGuid().ToString();
            }

            return masterKeyOID;
        }


        /// <summary>
        /// Returns the work-order list template SQL for the active company, also considering rows
        /// with no company. Only the first row returned is used, with no ordering, and the result
        /// is null when there is none.
        /// </summary>
        public string GetWorkOrderListTemplate()
        {
            string result = null;
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
               string.Format("select TemplateSQL from WorkOrderMobileListTemplate where (Company is null or Company = {0}) ",
               (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (dq.Read())
                {
                    // The stored text is Base64 of a compressed object, which IDeCompression turns
                    // back into a string.
                    result = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dq.GetValueString(0)));

                }
            }
            return result;
        }

        /// <summary>
        /// Lists work-order closure states for the active company plus those with no company.
        /// condition is appended verbatim after the where clause, so it must continue valid SQL,
        /// such as " and Meaning = 1".
        /// </summary>
        public List<npIDName> GetClosureStates(string condition)
        {
            List<npIDName> closureStates = new List<npIDName>();
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
              string.Format("select OID, Name, Meaning from WorkOrderClosureState where (Company is null or Company = {0}) " + condition,
              (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (dq.Read())
                {
                    // OID and Meaning are read through .Value and so must be non-null; the integer
                    // Meaning is carried as text in ExName.
                    closureStates.Add(new npIDName() { OID = dq.GetValueInt32(0).Value, Name = dq.GetValueString(1), ExName = Convert.ToString(dq.GetValueInt32(2).Value)});
                }
            }
            return closureStates;
        }
        /// <summary>
        /// Lists the descriptions available for one closure state, filtered by company and
        /// condition like GetClosureStates. In the format string, {0} takes the company OID and {1}
        /// the state, matching the argument order.
        /// </summary>
        public List<npIDName> GetClosureStateDes(int state, string condition)
        {
            List<npIDName> closureDes = new List<npIDName>();
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
              string.Format("select OID, Name from WorkOrderClosureStateDescription where State = {1} and (Company is null or Company = {0}) " + condition,
              (Application.Current.Properties["ACMP"] as NSCompany).OID, state)))
            {
                while (dq.Read())
                {
                    closureDes.Add(new npIDName() { OID = dq.GetValueInt32(0).Value, Name = dq.GetValueString(1) });
                }
            }
            return closureDes;
        }
        /// <summary>
        /// Lists transaction process types for the active company. With a group, types bound to
        /// that group or to no group are kept: group 3 adds " and (WGroup = 3 or WGroup is null)".
        /// With a null group no group filter applies, and condition is appended verbatim after the
        /// group filter.
        /// </summary>
        public List<npIDName> GetProcessDefs(int? group, string condition)
        {
            List<npIDName> processTypes = new List<npIDName>();
            string grp = "";
            if (group != null)
                grp = " and (WGroup = " + group.ToString() + " or WGroup is null)";


            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
              string.Format("select OID, Name from WorkOrderTrProcessType where (Company is null or Company = {0}) " + grp + " " + condition,
              (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (dq.Read())
                {
                    processTypes.Add(new npIDName() { OID = dq.GetValueInt32(0).Value, Name = dq.GetValueString(1) });
                }
            }
            return processTypes;
        }
        /// <summary>
        /// Applies the same group and condition filtering as GetProcessDefs to the closure
        /// additional-group table.
        /// </summary>
        public List<npIDName> GetAddGroups(int? group, string condition)
        {
            List<npIDName> processTypes = new List<npIDName>();
            string grp = "";
            if (group != null)
                grp = " and (WGroup = " + group.ToString() + " or WGroup is null)";


            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
              string.Format("select OID, Name from WorkOrderClosureAddGroup where (Company is null or Company = {0}) " + grp + " " + condition,
              (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (dq.Read())
                {
                    processTypes.Add(new npIDName() { OID = dq.GetValueInt32(0).Value, Name = dq.GetValueString(1) });
                }
            }
            return processTypes;
        }

        /// <summary>
        /// Loads one work order together with the names of its group, type, subtype, additional
        /// groups and project. Left joins are used, so a missing reference gives a null name
        /// instead of dropping the row. Returns null when no row matches; if several match, the
        /// last one read is kept.
        /// </summary>
        public NSWorkOrder GetWorkOrder(string OID)
        {
            NSWorkOrder entity = null;
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
               string.Format(@"select wo.OID, wo.ActualDate, wo.PlannedDate, wo.DueDate, wo.Summary, wo.Description, wo.Status, wo.AppointmentDate, wo.MDOAssignmentRule, 
                    wog.Name,
                    wot.Name,
                    wost.Name,
                    woag1.Name,
                    woag2.Name,
                    wop.Name,
                    wo.CurrAcc,
                    wo.StateDef,
                    wosd.StateCode,
                    wosd.BackColor,
                    wosd.ForeColor,
                    wo.WGroup,
                    wo.Address1, wo.Address2, wo.ZipCode, wo.Country, wo.Province, wo.District, wo.RegionName,wo.RoutePlan,
                    wo.PhoneNumber, wo.DeviceNumber
                 from WorkOrder wo 
                    left join WorkOrderGroup wog on (wog.OID = wo.WGroup)
                    left join WorkOrderType wot on (wot.OID = wo.Type)
                    left join WorkOrderSubType wost on (wost.OID = wo.SubType)
                    left join WorkOrderAddGroup1 woag1 on (woag1.OID = wo.AddGroup1)
                    left join WorkOrderAddGroup2 woag2 on (woag2.OID = wo.AddGroup2)
                    left join WorkOrderProject wop on (wop.OID = wo.Project)
                    left join WorkOrderConditionalStateDef wosd on (wosd.OID = wo.StateDef)
                where wo.OID = '{0}' ", OID?.Replace("'", "''"))))
            {
                while (dq.Read())
                {
                    // OID is taken from the argument, not from column 0. ActualDate, PlannedDate,
                    // Status and the account column must be present, since they are read through
                    // .Value or converted directly. Description is unpacked from compressed Base64
                    // like the list template. CurrentAccount costs a further lookup through
                    // GetCurrAcc for each work order.
                    entity = new NSWorkOrder
                    {
                        OID = OID,
                        ActualDate = dq.GetValueDateTime(1).Value,
                        PlannedDate = dq.GetValueDateTime(2).Value,
                        DueDate = dq.GetValueDateTime(3),
                        Summary = dq.GetValueString(4),
                        Description = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dq.GetValueString(5))),
                        Status = (enumWorkOrderStatus)System.Enum.ToObject(typeof(enumWorkOrderStatus), dq.GetValueInt32(6)),
                        AppointmentDate = dq.GetValueDateTime(7),

                       
                        MDOAssignmentRule = dq.GetValueInt32(8),

                        GroupName = dq.GetValueString(9),
                        TypeName = dq.GetValueString(10),
                        SubTypeName = dq.GetValueString(11),
                        AddGroup1Name = dq.GetValueString(12),
                        AddGroup2Name = dq.GetValueString(13),
                        ProjectName = dq.GetValueString(14),

                        CurrentAccount = GetCurrAcc(dq.GetValueInt32(15).Value),

                        Address1 = dq.GetValueString(21),
                        Address2 = dq.GetValueString(22),
                        ZipCode = dq.GetValueString(23),
                        CountryName = dq.GetValueString(24),
                        ProvinceName = dq.GetValueString(25),
                        DistrictName = dq.GetValueString(26),
                        RegionName = dq.GetValueString(27),
                        RoutePlan = dq.GetValueString(28),
                        PhoneNumber = dq.GetValueString(29),
                        DeviceNumber = dq.GetValueString(30)
                    };

                    // WGroup is only assigned when the group column is non-null, so otherwise the
                    // object's default remains.
                    if (dq.GetValueInt32(20) != null)
                        entity.WGroup = dq.GetValueInt32(20);
                }
            }
            return entity;
        }


        /// <summary>
        /// Loads the transaction recorded for a work order from EWorkOrderTransaction, looked up by
        /// its WorkOrder column. Returns null when none exists, and the last row read when several
        /// do. A missing AppointmentDate becomes 1 January 1900. ClosureState,
        /// ClosureStateDescription, ProcessType and ClosureAddGroup are read through .Value and
        /// must be non-null.
        /// </summary>
        public NSWorkOrderTransaction GetWorkOrderTransaction(string OID)
        {
            NSWorkOrderTransaction entity = null;
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
               string.Format(@"select OID, ClosureState, ClosureStateDescription, ClosureDescription, ContactPerson, AppointmentDate, Status, FormNo, ProcessType,ClosureAddGroup from EWorkOrderTransaction 
                where WorkOrder = '{0}' ", OID?.Replace("'", "''"))))
            {
                while (dq.Read())
                {
                   entity = new NSWorkOrderTransaction
                    {
                        OID = dq.GetValueString(0),
                        ClosureState = dq.GetValueInt32(1).Value,
                        ClosureStateDescription = dq.GetValueInt32(2).Value,
                        ClosureDescription = dq.GetValueString(3),
                        ContactPerson = dq.GetValueString(4),
                        AppointmentDate =dq.GetValueDateTime(5) != null ? dq.GetValueDateTime(5).Value : new DateTime(1900,1,1,0,0,0),
                        Status = (enumWorkOrderStatus)System.Enum.ToObject(typeof(enumWorkOrderStatus), dq.GetValueInt32(6)),
                        FormNo = dq.GetValueString(7),
                        ProcessType = dq.GetValueInt32(8).Value,
                        AddGroup = dq.GetValueInt32(9).Value
                   };
                }
            }
            return entity;
        }

        /// <summary>
        /// Loads every work-order transaction rule, with no company filter. BeforeSaveSQL is stored
        /// as Base64 of a compressed string and is unpacked through IDeCompression into Sql.
        /// MessageType becomes Type and must be non-null.
        /// </summary>
        public List<NSWorkOrderTransactionRule> GetWorkOrderTransactionRules()
        {
            List<NSWorkOrderTransactionRule> list = new List<NSWorkOrderTransactionRule>();
            using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery(
               string.Format(@"select Message, BeforeSaveSQL, MessageType from WorkOrderTrRule  
                ")))
            {
                while (dq.Read())
                {
                    list.Add(new NSWorkOrderTransactionRule
                    {
                        Message = dq.GetValueString(0),
                        Sql = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dq.GetValueString(1))),
                        Type = dq.GetValueInt32(2).Value
                    });
                }
            }
            return list;
        }
    }

}

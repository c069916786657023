/*
 * Fills in the per-record values a grid of data-object properties shows, and turns field
 * expressions into strings taken from the current work order, the current account or a local
 * database query. PrepareGridPropertyValues walks the page's recordList once for each grid
 * property. Lookup properties get their option lists and a selected entry, date properties get a
 * default date, and the plain types only have a change notification raised. Row-change handling is
 * flagged off on every record before this work and back on after it, so the flag covers every
 * assignment made here. GetTableObjectFieldValue is static and reads the "WST" and "CST" entries
 * of the application's Properties dictionary, returning null when nothing applies.
 */
using mobileNSCoreLib.Paging;
using teltaRia.Core.Objects;
using SlideOverKit;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgMDOContentPage : MenuContainerPage, INSPage
    {
        /// <summary>
        /// For each entry in gridItems, the switch on DataType decides what is written into every
        /// record of recordList. If either list is empty, the method does nothing beyond toggling
        /// the flag.
        /// </summary>
        private void PrepareGridPropertyValues(List<npMDOProperty> gridItems)
        {
            // The flag is raised on every record before any property is processed. It stays raised
            // for the whole pass over gridItems and is cleared only by the final loop.
            foreach (var rec in recordList)
            {
                rec.IsRowChangedDisabled = true;
            }
            // Properties are handled in list order. A DataType not named in any case of the switch
            // leaves the records untouched.
            foreach (var prop in gridItems)
            {
                switch (prop.DataType)
                {
                    // Both lookup kinds are handled the same way: fill the record's option list
                    // for the property's field, then pick the selected entry from that list.
                    case enumMobileDataObjectPropertyDataType.Lookup:
                    case enumMobileDataObjectPropertyDataType.LookupWithSearch:
                        List<npMDOLookup> tLookup = null;
                        // A FilterSQL without the "{@" marker does not vary by record, so the list
                        // is fetched once here and the same list is assigned to every record. With
                        // the marker, tLookup stays null until the per-record fetch below.
                        if (!prop.FilterSQL.Contains("{@"))
                        {
                            tLookup = AppVALVIVIO.odService.GetMDOLookupData(prop.DataViewID.Value, prop.FilterSQL, prop.DisplayMember.ToString(), prop.ValueMember.ToString());
                        }
                        foreach (var rec in recordList)
                        {
                            // With the marker, mdo.BuildRuleSqlString rebuilds the filter from
                            // this record and the list is fetched again, so each record can get a
                            // different list. Lookup1 is left out here because its own branch
                            // below fetches per record into tLookup1. Without this exclusion the
                            // same query would run twice for Lookup1.
                            if (prop.FilterSQL.Contains("{@") && prop.Field != enumMobileDataObjectFieldName.Lookup1)
                            {
                                tLookup = AppVALVIVIO.odService.GetMDOLookupData(prop.DataViewID.Value, mdo.BuildRuleSqlString(prop.FilterSQL, null, rec), prop.DisplayMember.ToString(), prop.ValueMember.ToString());
                            }
                            // Every field branch follows one pattern: assign the list, then choose
                            // the selected item. A stored OID on the record wins and is matched
                            // with exact case. Failing that, SelectedValue is matched ignoring
                            // case by upper-casing both sides, so "ab12" finds an entry whose OID
                            // is "AB12". Find yields null when nothing matches. When neither
                            // source is set, the existing selection is left unchanged.
                            if (prop.Field == enumMobileDataObjectFieldName.Lookup1) //Lookup1
                            {
                                if (prop.FilterSQL.Contains("{@"))
                                {
                                    var tLookup1 = AppVALVIVIO.odService.GetMDOLookupData(prop.DataViewID.Value, mdo.BuildRuleSqlString(prop.FilterSQL, null, rec), prop.DisplayMember.ToString(), prop.ValueMember.ToString());
                                    // With the marker, Lookup1 gets a list fetched for this record
                                    // alone.
                                    rec.Lookup1Data = tLookup1;
                                }
                                else
                                {
                                    // Without the marker, Lookup1 shares the list fetched once
                                    // before the loop.
                                    rec.Lookup1Data = tLookup;
                                }
                                if (!string.IsNullOrEmpty(rec.LookupOID1))
                                {
                                    rec.Lookup1 = rec.Lookup1Data.Find(x => x.OID == rec.LookupOID1);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup1 = rec.Lookup1Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup2) //Lookup2
                            {
                                // Lookup2 to Lookup12 take tLookup. It holds either the shared
                                // list fetched before the loop or the list just fetched for this
                                // record.
                                rec.Lookup2Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID2))
                                {
                                    rec.Lookup2 = rec.Lookup2Data.Find(x => x.OID == rec.LookupOID2);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup2 = rec.Lookup2Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup3) //Lookup3
                            {
                                rec.Lookup3Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID3))
                                {
                                    rec.Lookup3 = rec.Lookup3Data.Find(x => x.OID == rec.LookupOID3);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup3 = rec.Lookup3Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup4) //Lookup4
                            {
                                rec.Lookup4Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID4))
                                {
                                    rec.Lookup4 = rec.Lookup4Data.Find(x => x.OID == rec.LookupOID4);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup4 = rec.Lookup4Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup5) //Lookup5
                            {
                                rec.Lookup5Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID5))
                                {
                                    rec.Lookup5 = rec.Lookup5Data.Find(x => x.OID == rec.LookupOID5);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup5 = rec.Lookup5Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup6) //Lookup6
                            {
                                rec.Lookup6Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID6))
                                {
                                    rec.Lookup6 = rec.Lookup6Data.Find(x => x.OID == rec.LookupOID6);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup6 = rec.Lookup6Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup7) //Lookup7
                            {
                                rec.Lookup7Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID7))
                                {
                                    rec.Lookup7 = rec.Lookup7Data.Find(x => x.OID == rec.LookupOID7);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup7 = rec.Lookup7Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup8) //Lookup8
                            {
                                rec.Lookup8Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID8))
                                {
                                    rec.Lookup8 = rec.Lookup8Data.Find(x => x.OID == rec.LookupOID8);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup8 = rec.Lookup8Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup9) //Lookup9
                            {
                                rec.Lookup9Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID9))
                                {
                                    rec.Lookup9 = rec.Lookup9Data.Find(x => x.OID == rec.LookupOID9);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup9 = rec.Lookup9Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup10) //Lookup10
                            {
                                rec.Lookup10Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID10))
                                {
                                    rec.Lookup10 = rec.Lookup10Data.Find(x => x.OID == rec.LookupOID10);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup10 = rec.Lookup10Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup11) //Lookup11
                            {
                                rec.Lookup11Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID11))
                                {
                                    rec.Lookup11 = rec.Lookup11Data.Find(x => x.OID == rec.LookupOID11);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup11 = rec.Lookup11Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }
                            else if (prop.Field == enumMobileDataObjectFieldName.Lookup12) //Lookup12
                            {
                                rec.Lookup12Data = tLookup;
                                if (!string.IsNullOrEmpty(rec.LookupOID12))
                                {
                                    rec.Lookup12 = rec.Lookup12Data.Find(x => x.OID == rec.LookupOID12);
                                }
                                else if (!string.IsNullOrEmpty(prop.SelectedValue))
                                {
                                    rec.Lookup12 = rec.Lookup12Data.Find(x => x.OID.ToUpper() == prop.SelectedValue.ToUpper());
                                }
                            }

                            // Raised once per record for the lookup field after the assignment,
                            // even when Field matches none of the branches above. The name passed
                            // is the enum member's name, for example "Lookup3".
                            rec.CallPropertyChange(prop.Field.ToString());
                        }
                        break;
                    // Only a non-empty DefaultValText writes anything. Date properties get no
                    // CallPropertyChange call in this method.
                    case enumMobileDataObjectPropertyDataType.Date:
                        if (!string.IsNullOrEmpty(prop.DefaultValText))
                        {
                            //Date Default Value
                            DateTime _defaultValue = new DateTime(1900, 1, 1);
                            // Tokens are compared upper-cased, so "#today#" also matches. Any
                            // other non-empty text keeps the 1900-01-01 value, and that value is
                            // then written to every record.
                            if (prop.DefaultValText.ToUpper() == "#TODAY#")
                            {
                                _defaultValue = DateTime.Today;
                            }
                            else if (prop.DefaultValText.ToUpper() == "#FIRSTDAYOFWEEK#")
                            {
                                // For this token, weeks are taken to start on Monday.
                                _defaultValue = mobileNSCoreLib.Utils.Helpers.FunctionHelper.StartOfWeek(DateTime.Today, DayOfWeek.Monday);
                            }
                            else if (prop.DefaultValText.ToUpper() == "#FIRSTDAYOFMONTH#")
                            {
                                _defaultValue = mobileNSCoreLib.Utils.Helpers.FunctionHelper.StartOfMonth(DateTime.Today);
                            }
                            else if (prop.DefaultValText.ToUpper() == "#LASTDAYOFMONTH#")
                            {
                                _defaultValue = mobileNSCoreLib.Utils.Helpers.FunctionHelper.EndOfMonth(DateTime.Today);
                            }
                            // The record property is found by reflection, by comparing each
                            // MDOData property name with prop.Field.ToString(). If no property has
                            // that name, nothing is written. The matching property must accept a
                            // DateTime value for SetValue to succeed.
                            foreach (var propInfo in typeof(MDOData).GetProperties())
                            {
                                if (propInfo.Name == prop.Field.ToString())
                                {
                                    // Every record receives the same default, which replaces any
                                    // date it already held.
                                    foreach (var rec in recordList)
                                    {
                                        propInfo.SetValue(rec, _defaultValue);
                                    }
                                }
                            }
                        }
                        break;
                    // These types have no value to prepare. Each record only has
                    // CallPropertyChange invoked with the field's enum name.
                    case enumMobileDataObjectPropertyDataType.Text:
                    case enumMobileDataObjectPropertyDataType.DecimalNumber:
                    case enumMobileDataObjectPropertyDataType.IntegerNumber:
                    case enumMobileDataObjectPropertyDataType.NText:
                    case enumMobileDataObjectPropertyDataType.Unbound:
                    case enumMobileDataObjectPropertyDataType.Toogle:
                        foreach (var rec in recordList)
                        {
                            rec.CallPropertyChange(prop.Field.ToString());
                        }
                        break;
                }
            }
            // Cleared only after every grid property has been processed, so the flag spans all the
            // lookup, date and notification work above.
            foreach (var rec in recordList)
            {
                rec.IsRowChangedDisabled = false;
            }
        }
        /// <summary>
        /// Turns a field expression into a string. An expression containing "@@" is SQL run against
        /// the local database, and an optional "^^" marks the result as Base64-encoded compressed
        /// data. Exact tokens of the form {CurrAcc.X} or {WorkOrder.X} read a member of the object
        /// stored under "CST" or "WST". Returns null for an unknown token, an unset entry, or a
        /// query that returns no row.
        /// </summary>
        private static string GetTableObjectFieldValue(string fieldName)
        {
            if (fieldName.Contains("@@"))
            {
                // The "^^" marker is recorded before it is stripped, because it decides only how
                // the first column is decoded.
                bool _isBase64String = (fieldName.Contains("^^"));
                // Backticks become single quotes in the SQL text. Both markers are removed
                // wherever they appear in the string, not just at the ends.
                string _fieldName = fieldName.Replace("@@", "").Replace("`", "'");
                _fieldName = _fieldName.Replace("^^", "");
                // The OID is inserted with each single quote doubled, so it stays inside a SQL
                // string literal. If the "WST" entry is null or is not an NSWorkOrder, an empty
                // string is inserted. Example: "@@SELECT Name FROM T WHERE WO=`{WorkOrder.OID}`"
                // with OID A'B becomes SELECT Name FROM T WHERE WO='A''B'.
                _fieldName = _fieldName.Replace("{WorkOrder.OID}", ((Xamarin.Forms.Application.Current.Properties["WST"] as NSWorkOrder)?.OID ?? "").Replace("'", "''"));
                // The current account's OID is substituted the same way, converted with ToString
                // before its quotes are doubled.
                _fieldName = _fieldName.Replace("{CurrAcc.OID}", ((Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc)?.OID.ToString() ?? "").Replace("'", "''"));
                // The using block disposes the reader on every path, including the early returns
                // inside it.
                using (var _dbReader = AppVALVIVIO.dbService.database.CreateQuery(_fieldName))
                {
                    // Only the first row is read, and only its first column; any further rows are
                    // ignored.
                    if (_dbReader.Read())
                    {
                        if (_isBase64String)
                        {
                            // The column text is Base64-decoded to bytes and passed to the
                            // IDeCompression service resolved through DependencyService. The
                            // object that service returns is cast to string.
                            return (string)Xamarin.Forms.DependencyService.Get<teltaRia.Core.Data.IDeCompression>().ToObject(Convert.FromBase64String(_dbReader.GetValueString(0)));
                        }
                        // Without the "^^" marker, the column's string value is returned as read.
                        return _dbReader.GetValueString(0);
                    }
                }
            }
            else if(fieldName == "{CurrAcc.Name}")
            {
                // Each token must match exactly, case included. An account token checks only that
                // the "CST" entry is non-null and then returns the member as stored, which may
                // itself be null.
                if ((Xamarin.Forms.Application.Current.Properties)["CST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc).Name;
                }
            }
            else if (fieldName == "{CurrAcc.Code}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["CST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc).Code;
                }
            }
            else if (fieldName == "{CurrAcc.PhoneNumber}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["CST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc).PhoneNumber;
                }
            }
            else if (fieldName == "{CurrAcc.PhoneNumber2}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["CST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc).PhoneNumber2;
                }
            }
            else if (fieldName == "{CurrAcc.ShortName}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["CST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc).ShortName;
                }
            }
            else if (fieldName == "{CurrAcc.MobilePhoneNumber}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["CST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc).MobilePhoneNumber;
                }
            }
            else if (fieldName == "{CurrAcc.EMail}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["CST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc).EMail;
                }
            }
            else if (fieldName == "{WorkOrder.TypeName}")
            {
                // Work order tokens follow the same pattern, reading the entry stored under "WST".
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).TypeName;
                }
            }
            else if (fieldName == "{WorkOrder.SubTypeName}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).SubTypeName;
                }
            }
            else if (fieldName == "{WorkOrder.GroupName}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).GroupName;
                }
            }
            else if (fieldName == "{WorkOrder.Summary}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).Summary;
                }
            }
            else if (fieldName == "{WorkOrder.Address1}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).Address1;
                }
            }
            else if (fieldName == "{WorkOrder.Address2}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).Address2;
                }
            }
            else if (fieldName == "{WorkOrder.ZipCode}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).ZipCode;
                }
            }
            else if (fieldName == "{WorkOrder.CountryName}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).CountryName;
                }
            }
            else if (fieldName == "{WorkOrder.ProvinceName}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).ProvinceName;
                }
            }
            else if (fieldName == "{WorkOrder.DistrictName}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).DistrictName;
                }
            }
            else if (fieldName == "{WorkOrder.RegionName}")
            {
                if ((Xamarin.Forms.Application.Current.Properties)["WST"] != null)
                {
                    return ((Xamarin.Forms.Application.Current.Properties)["WST"] as NSWorkOrder).RegionName;
                }
            }
            // Reached for an unmatched token, a null "CST" or "WST" entry, or a "@@" query whose
            // reader returns no row.
            return null;
        }
    }
}

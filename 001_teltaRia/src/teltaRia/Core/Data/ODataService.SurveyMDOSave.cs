/*
 * Saves survey answers and MDO form data into the local database, each save inside its own
 * transaction. Both public methods first delete the rows from an earlier save of the same survey
 * or master key and then insert fresh rows, so saving again replaces the data instead of adding to
 * it. The active company, branch, GPS position and work order come from the shared
 * Application.Current.Properties dictionary, and activity and visit ids come from static
 * AppVALVIVIO state. SaveMDO writes one master row and then hands each page to SaveMDOPage or
 * SaveMDOList, and those rows share the master key and the record date.
 */
using System;
using System.Collections.Generic;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Utils;
using teltaRia.Core.Objects;
using teltaRia.Pages;
using Newtonsoft.Json;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;
using teltaRia.Resx;
using Xamarin.Essentials;
using Acr.UserDialogs;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Replaces every stored answer for this survey, for the given account (or for no account
        /// when currAcc is null) and for the active company. All deletes, inserts and the log entry
        /// run in one transaction, so a failure anywhere leaves the earlier answers in place.
        /// </summary>
        public void SaveSurveyAnswer(NSSurvey survey, NSCurrAcc currAcc)
        {
            // The transaction is disposed when the using block ends, whether the save committed or
            // rolled back.
            using (var dbTransaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                dbTransaction.Begin();
                try
                {
                    // A visit is started only for account-bound surveys, and this happens before
                    // any answer rows are written.
                    if (currAcc != null) StartVisit(currAcc);

                    // delete all previous answers
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(
                        string.Format(@"delete from EFieldSurveyAnswer where FieldSurvey = {0} and CurrAcc {1} and Company = {2} ",
                            survey.OID, (currAcc == null ? "is null" : "=" + currAcc.OID.ToString()), ((NSCompany)Application.Current.Properties["ACMP"]).OID)))
                    {
                        // The filter is built with string.Format because a null account needs
                        // "CurrAcc is null". A clause such as "CurrAcc = null" would match no rows
                        // in SQL. With account OID 42 the clause becomes "CurrAcc =42".
                        command.Execute();
                        command.ClearParamaters();
                    }
                    // Photo rows use the same survey, account and company filter as the answers,
                    // so stale photos from the earlier save are removed too.
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(
                        string.Format(@"delete from EFieldSurveyAnswerPhotos where FieldSurvey = {0} and CurrAcc {1} and Company = {2} ",
                            survey.OID, (currAcc == null ? "is null" : "=" + currAcc.OID.ToString()), ((NSCompany)Application.Current.Properties["ACMP"]).OID)))
                    {
                        command.Execute();
                        command.ClearParamaters();
                    }

                    // add to system log
                    if (currAcc != null)
                        AddSystemLog(enumLogType.Insert, enumMNo.Survey, currAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.LBL_SURVEY, survey.OID));
                    else
                        AddSystemLog(enumLogType.Insert, enumMNo.Survey, null, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.LBL_SURVEY, survey.OID));

                    // One AnswerOID is shared by every answer row and every photo row written in
                    // this call, which groups them as a single submission. Each row still gets its
                    // own OID.
                    string key = Guid.NewGuid().ToString();
                    // All rows of this save share one timestamp, taken once here and not once per
                    // row.
                    DateTime rDate = DateTime.Now;

                    // An item with no values and no photos produces no rows at all.
                    foreach (var item in survey.Items)
                    {
                        // A ValueList item is stored as a single row that holds only its text.
                        // Every other item type writes one row per entry in item.Values.
                        if (item.Type == enumSurveyItemType.ValueList)
                        {
                            // The sixteen ? placeholders are filled in the order the parameters
                            // are added below, so that order has to follow the column list.
                            using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand("insert into EFieldSurveyAnswer (OID, AnswerOID, RDate, ActivityID, IsSend, FieldSurvey, FieldSurveyItem, FieldSurveyItemValue, CurrAcc, IsSelected, TextValue, DateTimeValue, NumericValue, Company, Branch, VisitID)" +
                                                  "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?, ?)"))
                            {
                                // A new GUID is used for every row, while AnswerOID stays the same
                                // across the whole save.
                                command.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                                command.AddParameter("@AnswerOID", DbType.String, key, 100);
                                command.AddParameter("@RDate", DbType.DateTime, rDate);
                                command.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                                command.AddParameter("@IsSend", DbType.Boolean, false);
                                command.AddParameter("@FieldSurvey", DbType.Int32, survey.OID);
                                command.AddParameter("@FieldSurveyItem", DbType.Int32, item.OID);
                                // A ValueList row points to no specific value, so
                                // FieldSurveyItemValue, DateTimeValue and NumericValue are null
                                // and IsSelected is false.
                                command.AddParameter("@FieldSurveyItemValue", DbType.Int32, null);
                                if (currAcc != null)
                                    command.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                                else
                                    command.AddParameter("@CurrAcc", DbType.Int32, null);
                                command.AddParameter("@IsSelected", DbType.Boolean, false);
                                // The text is cast to string, and 255 is the parameter size used
                                // for this column.
                                command.AddParameter("@TextValue", DbType.String, ((string)item.TextValue), 255);
                                command.AddParameter("@DateTimeValue", DbType.DateTime, null);
                                command.AddParameter("@NumericValue", DbType.Decimal, null);
                                command.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                                command.AddParameter("@Branch", DbType.Int32, ((NSBranch)Application.Current.Properties["ABCH"]).OID);
                                // Answers saved without an account store an empty string as
                                // VisitID, not null. The current visit id is written only when a
                                // visit was started above.
                                if (currAcc != null)
                                    command.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                                else
                                    command.AddParameter("@VisitID", DbType.String, "", 100);
                                // ClearParamaters runs after Execute, although the command is
                                // disposed at the end of its using block anyway.
                                command.Execute();
                                command.ClearParamaters();
                            }
                        }
                        else
                        {
                            // Each value is written as its own row, unselected values included.
                            // For example, an item with three values yields three rows that share
                            // the same AnswerOID and FieldSurveyItem and differ in
                            // FieldSurveyItemValue and IsSelected.
                            foreach (NSSurveyItemValue val in item.Values)
                            {
                                using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand("insert into EFieldSurveyAnswer (OID, AnswerOID, RDate, ActivityID, IsSend, FieldSurvey, FieldSurveyItem, FieldSurveyItemValue, CurrAcc, IsSelected, TextValue, DateTimeValue, NumericValue, Company, Branch, VisitID)" +
                                                 "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?, ?)"))
                                {
                                    command.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                                    command.AddParameter("@AnswerOID", DbType.String, key, 100);
                                    command.AddParameter("@RDate", DbType.DateTime, rDate);
                                    command.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                                    command.AddParameter("@IsSend", DbType.Boolean, false);
                                    command.AddParameter("@FieldSurvey", DbType.Int32, survey.OID);
                                    command.AddParameter("@FieldSurveyItem", DbType.Int32, item.OID);
                                    command.AddParameter("@FieldSurveyItemValue", DbType.Int32, val.OID);
                                    if (currAcc != null)
                                        command.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                                    else
                                        command.AddParameter("@CurrAcc", DbType.Int32, null);
                                    // The selection flag and the text, date and numeric values are
                                    // copied from the value as they are. Which of them are filled
                                    // depends on the value, not on this code.
                                    command.AddParameter("@IsSelected", DbType.Boolean, val.IsSelected);
                                    command.AddParameter("@TextValue", DbType.String, val.TextValue, 255);
                                    command.AddParameter("@DateTimeValue", DbType.DateTime, val.DateValue);
                                    command.AddParameter("@NumericValue", DbType.Decimal, val.NumericValue);
                                    command.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                                    command.AddParameter("@Branch", DbType.Int32, ((NSBranch)Application.Current.Properties["ABCH"]).OID);
                                    if (currAcc != null)
                                        command.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                                    else
                                        command.AddParameter("@VisitID", DbType.String, "", 100);
                                    command.Execute();
                                    command.ClearParamaters();
                                }
                            }
                        }

                        // Photos are saved for every item type, including ValueList items, and
                        // each photo is linked to its item and to the shared AnswerOID.
                        for (int i = 0; i < item.Photos.Count; i++)
                        {
                            using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand("insert into EFieldSurveyAnswerPhotos (OID, AnswerOID, FieldSurvey, FieldSurveyItem, CurrAcc, Data, Company, Branch)" +
                                "VALUES(?,?,?,?,?,?,?,?)"))
                            {
                                // This OID parameter is added without a size, unlike the answer
                                // rows, which pass 100.
                                command.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString());
                                command.AddParameter("@AnswerOID", DbType.String, key, 100);
                                command.AddParameter("@FieldSurvey", DbType.String, survey.OID);
                                command.AddParameter("@FieldSurveyItem", DbType.String, item.OID);
                                if (currAcc != null)
                                    command.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                                else
                                    command.AddParameter("@CurrAcc", DbType.Int32, null);
                                // The photo data goes in as a string parameter with a size of
                                // 80000.
                                command.AddParameter("@Data", DbType.String, item.Photos[i].Data, 80000);
                                command.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                                command.AddParameter("@Branch", DbType.Int32, ((NSBranch)Application.Current.Properties["ABCH"]).OID);
                                command.Execute();
                                command.ClearParamaters();
                            }
                        }
                    }
                    // Commit is reached only after every item, value and photo insert has
                    // succeeded.
                    dbTransaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failed rollback is swallowed so that the original error is the one
                    // reported.
                    try { dbTransaction.RollBack(); }
                    catch {}

                    // Callers receive a plain Exception that carries only the original message.
                    // The original exception type and stack trace are not passed on.
                    throw new Exception(ex.Message);
                }
                
            }
        }
        /// <summary>
        /// Saves one MDO form, identified by masterKey, together with all of its pages. The master
        /// row and every row hanging off it are deleted and written again in one transaction, so
        /// calling this again with the same masterKey replaces the earlier save.
        /// </summary>
        public void SaveMDO(int MDO, string masterKey, List<pgMDOContentPage> pages, NSCurrAcc currAcc)
        {
            // One timestamp is shared by the master row and by every page row written through
            // SaveMDOPage and SaveMDOList.
            DateTime rDate = DateTime.Now;
            // The "GPS" key must exist in Properties, because the dictionary indexer throws on a
            // missing key. A stored null is allowed and yields 0,0 coordinates.
            Position sPos = (Position)Application.Current.Properties["GPS"];

            // Without a position both coordinates become 0. For example, a null Position stores
            // Latitude 0 and Longitude 0.
            double lat = (sPos != null ? sPos.Latitude : 0d);
            double lon = (sPos != null ? sPos.Longitude : 0d);

            using (var dbTransaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                dbTransaction.Begin();
                try
                {
                    // As with survey answers, a visit is started only when the form belongs to an
                    // account.
                    if (currAcc != null) StartVisit(currAcc);

                    // The four deletes remove the master row and its data, photo and sign rows,
                    // all matched by masterKey. They run before the master insert so the new rows
                    // do not sit next to rows from an earlier save.
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(
                        @"delete from EMDODataMaster where OID = ?"))
                    { command.AddParameter("@OID", DbType.String, masterKey); command.Execute(); command.ClearParamaters(); }
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(
                        @"delete from EMDOData where Master = ?"))
                    { command.AddParameter("@Master", DbType.String, masterKey); command.Execute(); command.ClearParamaters(); }
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(
                        @"delete from EMDODataPhotos where Master = ?"))
                    { command.AddParameter("@Master", DbType.String, masterKey); command.Execute(); command.ClearParamaters(); }
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(
                        @"delete from EMDODataSigns where Master = ?"))
                    { command.AddParameter("@Master", DbType.String, masterKey); command.Execute(); command.ClearParamaters(); }
                    
                    // The values bind to the eleven ? placeholders in the order they are added,
                    // and the master's OID is the caller's masterKey, not a new GUID.
                    string sql = "insert into EMDODataMaster (OID, RDate, ActivityID, IsSend, CurrAcc, MDO, Latitude, Longitude, Company, VisitID, WorkOrderPlanID)" +
                                 "VALUES(?,?,?,?,?,?,?,?,?, ?, ?)";

                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(sql))
                    {
                        command.AddParameter("@OID", DbType.String, masterKey);
                        command.AddParameter("@RDate", DbType.DateTime, rDate);
                        command.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        command.AddParameter("@IsSend", DbType.Boolean, false);
                        if (currAcc != null)
                            command.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        else
                            command.AddParameter("@CurrAcc", DbType.Int32, null);
                        command.AddParameter("@MDO", DbType.Int32, MDO);
                        command.AddParameter("@Latitude", DbType.Double, lat);
                        command.AddParameter("@Longitude", DbType.Double, lon);
                        command.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                        // VisitID is the current visit id for account-bound forms and an empty
                        // string otherwise.
                        if (currAcc != null)
                            command.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        else
                            command.AddParameter("@VisitID", DbType.String, "", 100);
                        // A stored work order adds its RoutePlan as WorkOrderPlanID, and an empty
                        // string is written when there is none. The "WST" key must exist in
                        // Properties, or the indexer throws.
                        if ((NSWorkOrder)Application.Current.Properties["WST"] != null)
                            command.AddParameter("@WorkOrderPlanID", DbType.String, ((NSWorkOrder)Application.Current.Properties["WST"]).RoutePlan, 100);
                        else
                            command.AddParameter("@WorkOrderPlanID", DbType.String, "", 100);
                        command.Execute();
                        command.ClearParamaters();
                    }
                    // Pages are saved in list order. Grid pages pass their record list, plus a
                    // flag that is true when the page's MDO title contains "#". Other pages pass
                    // their single record to SaveMDOPage.
                    foreach (pgMDOContentPage pg in pages)
                    {
                        if (pg.isGrid)
                            SaveMDOList(MDO, pg.layout.OID, pg.recordList, currAcc, rDate, masterKey, pg.mdo.Title.Contains("#"));
                        else
                            SaveMDOPage(MDO, pg.layout.OID, pg.record, currAcc, rDate, masterKey);
                    }

                    // Pages are written inside the same transaction, so an exception from any page
                    // save reaches the catch below and undoes the master row as well.
                    dbTransaction.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback failures are ignored, and the original message is rethrown below as
                    // a new plain Exception.
                    try { dbTransaction.RollBack(); }
                    catch { }

                    throw new Exception(ex.Message);
                }

            }
        }
        /// <summary>
        /// Writes one EMDOData row for a single page record, then its photos and signatures, each
        /// linked to the row by its new key and to the master by masterKey. It opens no transaction
        /// of its own and catches nothing, so it depends on SaveMDO's transaction and rollback.
        /// </summary>
        private void SaveMDOPage(int MDO, string tabLayoutOID, MDOData data, NSCurrAcc currAcc, DateTime rDate, string masterKey)
        {
            // This key is the OID of the data row and the MDOData value of each photo and sign row
            // below.
            string key = Guid.NewGuid().ToString();

            // The statement has 53 columns and 53 placeholders, and the AddParameter calls below
            // supply 53 values in the same order.
            string sql = "insert into EMDOData (OID, Master, MDOLayoutTab, KeyOID, Numeric1, Numeric2, Numeric3, Numeric4, Numeric5, Numeric6, Date1, Date2," +
                         "Date3, Date4, Date5, Text1, Text2, Text3, Text4, Text5, Text6, Note1, Note2, Note3, Lookup1, Lookup2, Lookup3, Lookup4, Lookup5, Lookup6, Lookup7, Lookup8, Lookup9, Lookup10, Lookup11, Lookup12," +
                         "Bool1, Bool2, Bool3, Bool4, Bool5, Bool6, Numeric7,Numeric8,Numeric9,Numeric10,Numeric11,Numeric12,Text7,Text8,Text9,Text10, Company)" +
                         "VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?)";

            using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
                // Parameter names such as @Num1 do not match column names such as Numeric1.
                // Binding is by position, so adding or moving a column means changing the SQL and
                // the call order together.
                command.AddParameter("@OID", DbType.String, key, 100);
                command.AddParameter("@Master", DbType.String, masterKey, 100);
                command.AddParameter("@MDOLayoutTab", DbType.String, tabLayoutOID);
                // KeyOID is always stored as null for page records.
                command.AddParameter("@KeyOID", DbType.String, null);
                command.AddParameter("@Num1", DbType.Decimal, data.Numeric1);
                command.AddParameter("@Num2", DbType.Decimal, data.Numeric2);
                command.AddParameter("@Num3", DbType.Decimal, data.Numeric3);
                command.AddParameter("@Num4", DbType.Decimal, data.Numeric4);
                command.AddParameter("@Num5", DbType.Decimal, data.Numeric5);
                command.AddParameter("@Num6", DbType.Decimal, data.Numeric6);
                // A date equal to the fixed default date in this comparison is treated as empty
                // and stored as NULL. Any other date, DateTime.MinValue included, is stored as it
                // is.
                command.AddParameter("@Date1", DbType.DateTime, (data.Date1 == new DateTime(1900, 1, 1) ? null : (DateTime?)data.Date1));
                command.AddParameter("@Date2", DbType.DateTime, (data.Date2 == new DateTime(1900, 1, 1) ? null : (DateTime?)data.Date2));
                command.AddParameter("@Date3", DbType.DateTime, (data.Date3 == new DateTime(1900, 1, 1) ? null : (DateTime?)data.Date3));
                command.AddParameter("@Date4", DbType.DateTime, (data.Date4 == new DateTime(1900, 1, 1) ? null : (DateTime?)data.Date4));
                command.AddParameter("@Date5", DbType.DateTime, (data.Date5 == new DateTime(1900, 1, 1) ? null : (DateTime?)data.Date5));
                command.AddParameter("@Text1", DbType.String, data.Text1, 255);
                command.AddParameter("@Text2", DbType.String, data.Text2, 255);
                command.AddParameter("@Text3", DbType.String, data.Text3, 255);
                command.AddParameter("@Text4", DbType.String, data.Text4, 255);
                command.AddParameter("@Text5", DbType.String, data.Text5, 255);
                command.AddParameter("@Text6", DbType.String, data.Text6, 255);
                // The note columns use a parameter size of 16000, which is much larger than the
                // 255 used for Text1 to Text6.
                command.AddParameter("@Note1", DbType.String, data.Note1, 16000);
                command.AddParameter("@Note2", DbType.String, data.Note2, 16000);
                command.AddParameter("@Note3", DbType.String, data.Note3, 16000);
                // Lookups are stored by their OID, and an unset lookup becomes NULL. Lookup1 to
                // Lookup5 use size 100, while Lookup6 to Lookup12 use 36.
                command.AddParameter("@Lookup1", DbType.String, (data.Lookup1 != null ? data.Lookup1.OID : null), 100);
                command.AddParameter("@Lookup2", DbType.String, (data.Lookup2 != null ? data.Lookup2.OID : null), 100);
                command.AddParameter("@Lookup3", DbType.String, (data.Lookup3 != null ? data.Lookup3.OID : null), 100);
                command.AddParameter("@Lookup4", DbType.String, (data.Lookup4 != null ? data.Lookup4.OID : null), 100);
                command.AddParameter("@Lookup5", DbType.String, (data.Lookup5 != null ? data.Lookup5.OID : null), 100);
                command.AddParameter("@Lookup6", DbType.String, (data.Lookup6 != null ? data.Lookup6.OID : null), 36);
                command.AddParameter("@Lookup7", DbType.String, (data.Lookup7 != null ? data.Lookup7.OID : null), 36);
                command.AddParameter("@Lookup8", DbType.String, (data.Lookup8 != null ? data.Lookup8.OID : null), 36);
                command.AddParameter("@Lookup9", DbType.String, (data.Lookup9 != null ? data.Lookup9.OID : null), 36);
                command.AddParameter("@Lookup10", DbType.String, (data.Lookup10 != null ? data.Lookup10.OID : null), 36);
                command.AddParameter("@Lookup11", DbType.String, (data.Lookup11 != null ? data.Lookup11.OID : null), 36);
                command.AddParameter("@Lookup12", DbType.String, (data.Lookup12 != null ? data.Lookup12.OID : null), 36);
                // The boolean and numeric fields are passed through with no conversion, unlike the
                // dates and lookups.
                command.AddParameter("@Bool1", DbType.Boolean, data.Bool1);
                command.AddParameter("@Bool2", DbType.Boolean, data.Bool2);
                command.AddParameter("@Bool3", DbType.Boolean, data.Bool3);
                command.AddParameter("@Bool4", DbType.Boolean, data.Bool4);
                command.AddParameter("@Bool5", DbType.Boolean, data.Bool5);
                command.AddParameter("@Bool6", DbType.Boolean, data.Bool6);
                command.AddParameter("@Num7", DbType.Decimal, data.Numeric7);
                command.AddParameter("@Num8", DbType.Decimal, data.Numeric8);
                command.AddParameter("@Num9", DbType.Decimal, data.Numeric9);
                command.AddParameter("@Num10", DbType.Decimal, data.Numeric10);
                command.AddParameter("@Num11", DbType.Decimal, data.Numeric11);
                command.AddParameter("@Num12", DbType.Decimal, data.Numeric12);
                // Text7 to Text10 use a parameter size of 30.
                command.AddParameter("@Text7", DbType.String, data.Text7, 30);
                command.AddParameter("@Text8", DbType.String, data.Text8, 30);
                command.AddParameter("@Text9", DbType.String, data.Text9, 30);
                command.AddParameter("@Text10", DbType.String, data.Text10, 30);
                // The company comes from the "ACMP" property. Master and data rows do not store a
                // branch.
                command.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);

                command.Execute();
                command.ClearParamaters();
            }

            // A null photo list skips photo rows, and an empty list writes none.
            if (data.PhotoList != null)
            {
                // The SQL string is reused for every photo, but each photo gets its own command
                // and a new OID.
                sql = "insert into EMDODataPhotos (OID, Master, MDOData, Data, Company)" +
                             "VALUES(?,?,?,?,?)";
                foreach (MDODataPhoto p in data.PhotoList)
                {
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(sql))
                    {
                        command.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                        command.AddParameter("@Master", DbType.String, masterKey, 100);
                        command.AddParameter("@MDOData", DbType.String, key, 100);
                        // The size is the photo string's length plus 2000. For example, a
                        // 50000-character photo uses a size of 52000. Photo must not be null here,
                        // because its Length is read.
                        command.AddParameter("@Data", DbType.String, p.Photo, p.Photo.Length + 2000);
                        command.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                        command.Execute();
                        command.ClearParamaters();
                    }
                }
            }

            // Sign rows follow the same rules as photos. A null or empty list writes nothing, and
            // each sign is linked by masterKey and by the page row's key.
            if (data.SignList != null)
            {
                sql = "insert into EMDODataSigns (OID, Master, MDOData, SignControlID, Data, DataBase64, Company)" +
                    "VALUES(?,?,?,?,?,?,?)";
                foreach (MDODataSign p in data.SignList)
                {
                    using (IDbCommand command = AppVALVIVIO.dbService.database.CreateCommand(sql))
                    {
                        command.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                        command.AddParameter("@Master", DbType.String, masterKey, 100);
                        command.AddParameter("@MDOData", DbType.String, key, 100);
                        // SignControlID records which signature control the image came from, so
                        // several signatures on one page stay apart.
                        command.AddParameter("@SignControlID", DbType.String, p.ControlID, 100);
                        command.AddParameter("@Data", DbType.String, p.Photo, p.Photo.Length + 2000);
                        // Both Photo and PhotoBase64 have their Length read to size the
                        // parameters, so neither may be null.
                        command.AddParameter("@DataBase64", DbType.String, p.PhotoBase64, p.PhotoBase64.Length + 2000);
                        command.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                        command.Execute();
                        command.ClearParamaters();
                    }
                }
            }

        }
    }

}

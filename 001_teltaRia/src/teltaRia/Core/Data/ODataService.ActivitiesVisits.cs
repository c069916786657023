/*
 * Records a field worker's day in the on-device database: it deletes locally created points,
 * stores account locations, starts and ends activities with odometer readings, opens and closes
 * visits, and checks for unsent rows. Each insert is tagged with the OID of the NSCompany held in
 * Application.Current.Properties["ACMP"] and is written with IsSend false. StartNewActivity
 * returns the Guid that EndExistingActivity takes back. StartVisit reads the shared
 * AppVALVIVIO.VisitID and ActivityGuid, and CheckAndClearActivity resets both to null after wiping
 * the company's E-tables. EndVisit and EndVisitUnknown close the EVisitInfo rows that StartVisit
 * opens, finding them by a null EndDate and IsSend 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Acr.UserDialogs;
using mobileNSCoreLib.Db;
using Xamarin.Forms;
using teltaRia.Resx;
using teltaRia.Core.Objects;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using ZXing.Net.Mobile.Forms;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        #region General

        /// <summary>
        /// Removes a point by OID from CurrAcc, ECurrAcc, ECurrAccPhotos and CurrAccBalance. The
        /// EVisitInfo check runs first, so a point referenced by any visit row throws
        /// WARN_NEWPOINTUSED and none of the deletes run.
        /// </summary>
        public void DeleteNewPoint(int OID)
        {
            bool used = false;

            // The count is taken across all companies. If Read returns no row, used stays false
            // and the deletes go ahead.
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($@"select COUNT(*) from EVisitInfo where CurrAcc = {OID}   "))
            {
                if (query.Read())
                    used = query.GetValueInt32(0) > 0;
            }

            if (used)
            {
                throw new Exception(AppLocalization.WARN_NEWPOINTUSED);
            }

            // CurrAcc and ECurrAcc are matched on their own OID, while the photo and balance rows
            // are matched on their CurrAcc column. Each statement has a single ? bound to the one
            // parameter added.
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from CurrAcc where OID = ?"))
            {

                cmd.AddParameter("@CurrAcc", DbType.Int32, OID);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAcc where OID = ?"))
            {

                cmd.AddParameter("@CurrAcc", DbType.Int32, OID);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccPhotos where CurrAcc = ?"))
            {

                cmd.AddParameter("@CurrAcc", DbType.Int32, OID);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from CurrAccBalance where CurrAcc = ?"))
            {

                cmd.AddParameter("@CurrAcc", DbType.Int32, OID);
                cmd.Execute();
                cmd.ClearParamaters();
            }
        }

        /// <summary>
        /// For saving current acc's latest location
        /// </summary>
        /// <param name="currAcc"></param>
        /// <param name="latitude"></param>
        /// <param name="longitude"></param>
        public void AddCurrAccLocation(NSCurrAcc currAcc, double latitude, double longitude)
        {
            // A latitude of exactly 0 is treated as having no fix, and nothing is logged or
            // stored. Longitude is not checked, so (0, 30) is skipped while (10, 0) is written.
            if (latitude == 0)
                return;

            // It can be there is no visit, so ...
            this.StartVisit(currAcc);

            // The log text is the LOG_LOCATIONUPDATED format with latitude and longitude filled
            // into its placeholders.
            AddSystemLog(enumLogType.Update, enumMNo.Location, currAcc.OID, string.Format(AppLocalization.LOG_LOCATIONUPDATED, latitude, longitude), 0, 0);


            // The six ? placeholders are filled by the six AddParameter calls below, in the same
            // order. The row starts with IsSend false so that it counts as pending in
            // CheckAnyUnsentData.
            string cmdText = $"insert into ECurrAccLocation(RDate, CurrAcc, IsSend, Latitude, Longitude,Company)VALUES(?,?,?,?,?,?)";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
            {
                cmd.AddParameter("@RDate", DbType.DateTime, DateTime.Now);
                cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);
                cmd.AddParameter("@Latitude", DbType.Double, latitude);
                cmd.AddParameter("@Longitude", DbType.Double, longitude);
                // The `as` cast followed by .OID means an ACMP entry that is null or not an
                // NSCompany throws a NullReferenceException. The same holds at every Company
                // parameter in this file.
                cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                cmd.Execute();
                cmd.ClearParamaters();
            }
        }


        /// <summary>
        /// Creates a new activity id and writes two rows under it: an EActivity row holding the
        /// start time, and an EKMInfo row of Type 0 holding the starting odometer. For example,
        /// StartNewActivity(12500) gives an EActivity row with no EndDate and an EKMInfo row with
        /// KM 12500. The Guid is returned so the caller can hand it to EndExistingActivity.
        /// </summary>
        public Guid StartNewActivity(int startKM)
        {
            var newGuid = Guid.NewGuid();
            AddSystemLog(enumLogType.Insert, enumMNo.Activity, null, AppLocalization.LOG_NEWACTIVITYSTARTED + " => " + newGuid.ToString());

            string cmdText = $"insert into EActivity(StartDate, ActivityID, IsSend, Company)VALUES(?,?,?,?)";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
            {
                cmd.AddParameter("@StartDate", DbType.DateTime, DateTime.Now);
                // The Guid is stored as its default 36-character text, which fits the declared
                // size of 100. EndExistingActivity matches on the same text form.
                cmd.AddParameter("@ActivityID", DbType.String, newGuid.ToString(), 100);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);
                cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                cmd.Execute();
                cmd.ClearParamaters();
            }

            cmdText = $"insert into EKMInfo(RDate, ActivityID, Type, CurrAcc, KM, IsSend, Company)VALUES(?,?,?,?,?,?,?)";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
            {
                cmd.AddParameter("@RDate", DbType.DateTime, DateTime.Now);
                cmd.AddParameter("@ActivityID", DbType.String, newGuid.ToString(), 100);
                // Type 0 marks the start reading and EndExistingActivity writes Type 1 for the end
                // reading. CurrAcc is null because the reading belongs to the activity rather than
                // to an account.
                cmd.AddParameter("@Type", DbType.Int32, 0);
                cmd.AddParameter("@CurrAcc", DbType.Int32, null);
                cmd.AddParameter("@KM", DbType.Int32, startKM);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);
                cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                cmd.Execute();
                cmd.ClearParamaters();
            }

            return newGuid;
        }

        /// <summary>
        /// Stamps the end time on the EActivity row for this Guid and company, then records the
        /// closing odometer as an EKMInfo row of Type 1. If no row matches the Guid, the update
        /// changes nothing, but the KM row is still inserted.
        /// </summary>
        public void EndExistingActivity(Guid guid, int endKM)
        {
            AddSystemLog(enumLogType.Insert, enumMNo.Activity, null, AppLocalization.LOG_ACTIVITYENDED + " => " + guid.ToString());

            // IsSend is reset to 0, so an activity row that was already sent is marked pending
            // again and will carry the new EndDate.
            string cmdText = $"update EActivity set EndDate = ?, IsSend = 0 where Company = ? and ActivityID = ? ";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
            {
                cmd.AddParameter("@EndDate", DbType.DateTime, DateTime.Now);
                cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                cmd.AddParameter("@ActivityID", DbType.String, guid.ToString(), 100);

                cmd.Execute();
                cmd.ClearParamaters();
            }


            cmdText = $"insert into EKMInfo(RDate, ActivityID, Type, CurrAcc, KM, IsSend, Company)VALUES(?,?,?,?,?,?,?)";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
            {
                cmd.AddParameter("@RDate", DbType.DateTime, DateTime.Now);
                cmd.AddParameter("@ActivityID", DbType.String, guid.ToString(), 100);
                cmd.AddParameter("@Type", DbType.Int32, 1);
                cmd.AddParameter("@CurrAcc", DbType.Int32, null);
                cmd.AddParameter("@KM", DbType.Int32, endKM);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);
                cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                cmd.Execute();
                cmd.ClearParamaters();
            }
        }

        /// <summary>
        /// Counts pending rows table by table and returns true at the first table with any. It
        /// returns false only when all thirteen counts are zero. Unlike CheckAndClearActivity, none
        /// of these queries filter by company, so pending rows from any company count.
        /// </summary>
        public bool CheckAnyUnsentData()
        {
            bool result = false;
            string cmdText;

            // The order only decides which query runs first. Any single pending table is enough
            // for the result to be true.
            cmdText = $@"select count(*) from EOrderSlip where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }

            cmdText = $@"select count(*) from EProductSlip where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from ECollection where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from ECurrAccTransactionUsage where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from EVisitInfo where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from ESkipReason where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from EVisitNotes where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from EActivity where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {

                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }



            cmdText = $@"select count(*) from EKMInfo where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }



            cmdText = $@"select count(*) from ECurrAccLocation where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from EDutyAnswer where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }


            cmdText = $@"select count(*) from EFieldSurveyAnswer where IsSend = 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }

            // CurrAcc is checked by negative OID rather than by IsSend. Rows with a negative OID
            // count as unsent in the same way as pending rows in the E-tables.
            cmdText = $@"select count(*) from CurrAcc where OID < 0 ";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return true;
                }
            }



            // This line is reached only when no query found a row. Because result is never
            // changed, it is false here.
            return result;
        }

        /// <summary>
        /// Runs the same thirteen checks as CheckAnyUnsentData, but limited to the current ACMP
        /// company, and returns false at the first table with pending rows. Only when none remain
        /// does it delete the company's rows from the tables listed below and clear the shared
        /// activity and visit ids.
        /// </summary>
        public bool CheckAndClearActivity(Guid guid)
        {
            bool result = true;

            string cmdText;

            // The company OID is written straight into the SQL text here, rather than bound as a
            // parameter as in the insert methods.
            cmdText = $@"select count(*) from EOrderSlip where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }

            cmdText = $@"select count(*) from EProductSlip where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from ECollection where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from ECurrAccTransactionUsage where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from EVisitInfo where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from ESkipReason where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from EVisitNotes where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from EActivity where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {

                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }



            cmdText = $@"select count(*) from EKMInfo where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }



            cmdText = $@"select count(*) from ECurrAccLocation where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from EDutyAnswer where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            cmdText = $@"select count(*) from EFieldSurveyAnswer where IsSend = 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }


            // Rows in CurrAcc with a negative OID for this company block the clean, just as unsent
            // rows in the E-tables do.
            cmdText = $@"select count(*) from CurrAcc where OID < 0 and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {

                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        return false;
                }
            }



            // The method can only fail through the early returns above, so result is still true
            // whenever this point is reached.
            if (result)
            {

                #region Clean

                // The list holds 27 tables, including child tables such as photos, transaction and
                // discount lines, VAT groups and EFieldLog, which the checks above don't count.
                // Those child rows are removed along with their parents. CurrAcc and
                // CurrAccBalance are not in the list, so those tables are left in place.
                string[] cl = new string[]
                {
                    "EOrderSlip",
                    "ECollection",
                    "ECurrAccTransactionUsage",
                    "EVisitInfo",
                    "ESkipReason",
                    "EVisitNotes",
                    "EVisitNotePhotos",
                    "EFieldLog",
                    "EOrderSlipTransaction",
                    "EOrderSlipTransactionDiscountLine",
                    "EOrderSlipDiscountTemplate",
                    "EOrderSlipVATGroup",
                    "EProductSlip",
                    "EProductSlipTransaction",
                    "EProductSlipTransactionDiscountLine",
                    "EProductSlipDiscountTemplate",
                    "EProductSlipVATGroup",
                    "EActivity",
                    "EKMInfo",
                    "ECurrAccLocation",
                    "EDutyAnswer",
                    "EDutyAnswerPhotos",
                    "EDutyAnswerData",
                    "EFieldSurveyAnswer",
                    "EFieldSurveyAnswerPhotos",
                    "ECurrAcc",
                    "ECurrAccPhotos"
                };

                foreach (string item in cl)
                {
                    // Each table name and the company OID are written into the SQL text. The
                    // command has no parameters, so ClearParamaters has nothing to clear.
                    cmdText = $@"delete from {item} where Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}";

                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
                    {

                        cmd.Execute();
                        cmd.ClearParamaters();
                    }
                }

                #endregion
                // This resets the shared ids that StartVisit writes into new EVisitInfo rows.
                AppVALVIVIO.ActivityGuid = null;
                AppVALVIVIO.VisitID = null;

            }

            return result;
        }

        /// <summary>
        /// Opens a visit row for the account unless one is already open, meaning a row for the same
        /// account and company with no EndDate and IsSend 0. Because of this check,
        /// AddCurrAccLocation can call it on every location update without creating duplicate
        /// visits.
        /// </summary>
        public void StartVisit(NSCurrAcc currAcc)
        {
            bool openAlready = false;
            string inCRD = currAcc.OID.ToString();
            string cmdText;

            NSWorkOrder wo = null;
            // The check only guards against a null value under WST. When a work order is present,
            // the open-visit match is narrowed to rows whose VisitID equals its OID.
            if (Application.Current.Properties["WST"] != null)
            {
                wo = Application.Current.Properties["WST"] as NSWorkOrder;
            }


            // Example: for account 42, company 3 and work order OID 7, the filter becomes "CurrAcc
            // = 42 and Company = 3 and EndDate is null and IsSend = 0 and VisitID = '7'". With no
            // work order, the VisitID clause is an empty string and any open row for the account
            // matches.
            cmdText = $"select count(*) as CLN from EVisitInfo where CurrAcc = {inCRD} and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID} and EndDate is null and IsSend = 0 {(wo != null ? " and VisitID = '" + wo.OID + "' " : "")}";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {
                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                        openAlready = true;
                }
            }

            if (!openAlready)
            {
                // When there is no Position stored under GPS, the start coordinates are written as
                // 0 and 0.
                var currentLocation = Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position;
                var latitude = currentLocation?.Latitude ?? 0;
                var longitude = currentLocation?.Longitude ?? 0;

                AddSystemLog(enumLogType.Insert, enumMNo.Visit, currAcc.OID, AppLocalization.LOG_VISITSTARTED + " => " + currAcc.Code + "," + currAcc.Name);


                cmdText = $"insert into EVisitInfo(RDate, VisitID, ActivityID, IsSend, StartDate, CurrAcc, Latitude, Longitude, Company)VALUES(?,?,?,?,?,?,?,?,?)";

                using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
                {
                    cmd.AddParameter("@RDate", DbType.DateTime, DateTime.Now);
                    // VisitID and ActivityGuid are taken from the AppVALVIVIO shared state, not
                    // from the work order matched above. StartDate comes from the VDS entry, which
                    // the unboxing cast requires to hold a DateTime.
                    cmd.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                    cmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                    cmd.AddParameter("@IsSend", DbType.Boolean, false);
                    cmd.AddParameter("@StartDate", DbType.DateTime, (DateTime)Xamarin.Forms.Application.Current.Properties["VDS"]);
                    cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                    cmd.AddParameter("@Latitude", DbType.Double, latitude);
                    cmd.AddParameter("@Longitude", DbType.Double, longitude);
                    cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                    cmd.Execute();
                    cmd.ClearParamaters();
                }


            }
        }

        /// <summary>
        /// Closes every open, unsent visit row for this account in the current company. It writes
        /// the supplied endDate and the current GPS position as the end coordinates, which are 0
        /// when there is no fix. There is no VisitID filter, so several open rows for the account
        /// are all closed together. The log entry is written even when no row matches.
        /// </summary>
        public void EndVisit(NSCurrAcc currAcc, DateTime endDate)
        {
            var currentLocation = Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position;
            var latitude = currentLocation?.Latitude ?? 0;
            var longitude = currentLocation?.Longitude ?? 0;
            AddSystemLog(enumLogType.Update, enumMNo.Visit, currAcc.OID, AppLocalization.LOG_VISITENDED + " => " + currAcc.Code + "," + currAcc.Name);


            string cmdText = $"update EVisitInfo set EndDate=?,  ELatitude = ?, ELongitude = ? where CurrAcc = ? and Company = ? and EndDate is null and IsSend = 0";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
            {
                cmd.AddParameter("@EndDate", DbType.DateTime, endDate);
                cmd.AddParameter("@ELatitude", DbType.Double, latitude);
                cmd.AddParameter("@ELongitude", DbType.Double, longitude);
                cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                cmd.Execute();
                cmd.ClearParamaters();
            }



        }

        /// <summary>
        /// Force-closes all open, unsent visits in the current company and sets each EndDate to the
        /// current time. Unlike EndVisit, it writes no end coordinates. The account ids are read in
        /// full before any update, so the query is disposed before the writes begin.
        /// </summary>
        public void EndVisitUnknown()
        {
            List<int> points = new List<int>();

            string cmdText = $"select CurrAcc as CLN from EVisitInfo where Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID} and EndDate is null and IsSend = 0";

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(cmdText))
            {
                while (query.Read())
                {
                    // GetValueInt32 returns a nullable value, so an open row with a null CurrAcc
                    // makes .Value throw. An account that has two open rows is added twice, and
                    // the second update for it then matches no rows.
                    points.Add(query.GetValueInt32(0).Value);
                }
            }

            for (int i = 0; i < points.Count; i++)
            {
                // The lookup only decides whether a log entry is written. The update that follows
                // is the same whether or not the account is found.
                var currAcc = AppVALVIVIO.odService.GetCurrAcc(points[i]);


                if (currAcc != null)
                {
                    var currentLocation = Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position;
                    var latitude = currentLocation?.Latitude ?? 0;
                    var longitude = currentLocation?.Longitude ?? 0;
                    // The "(FRC)" suffix distinguishes these forced closes from the log entries
                    // that EndVisit writes.
                    AddSystemLog(enumLogType.Update, enumMNo.Visit, currAcc.OID, AppLocalization.LOG_VISITENDED + " (FRC) => " + currAcc.Code + "," + currAcc.Name);

                    cmdText = $"update EVisitInfo set EndDate=? where CurrAcc = ? and Company = ? and EndDate is null and IsSend = 0";
                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
                    {
                        cmd.AddParameter("@EndDate", DbType.DateTime, DateTime.Now);
                        cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                }
                else
                {
                    // When the account can no longer be loaded, the visit is closed by the raw id
                    // from the list, and no log entry is written.
                    cmdText = $"update EVisitInfo set EndDate=? where CurrAcc = ? and Company = ? and EndDate is null and IsSend = 0";
                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(cmdText))
                    {
                        cmd.AddParameter("@EndDate", DbType.DateTime, DateTime.Now);
                        cmd.AddParameter("@CurrAcc", DbType.Int32, points[i]);
                        cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                        cmd.Execute();
                        cmd.ClearParamaters();
                    }
                }


            }
        }
        #endregion







    }
}

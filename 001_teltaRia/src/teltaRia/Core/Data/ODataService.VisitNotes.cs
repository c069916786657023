/*
 * Reads and writes visit data in the local database: it checks for open, unsent visits, replaces
 * or deletes visit notes with their photos, records skip reasons, and routes product slips to a
 * save method. Each write method runs its statements in one transaction, rolls back on any
 * exception, and rethrows a new Exception that carries only the original message. Rows are scoped
 * by the company OID stored in Application.Current.Properties["ACMP"]. New rows take ActivityID
 * and VisitID from the static AppVALVIVIO state. SaveVisitNote and SaveSkipReason call StartVisit
 * inside the open transaction before they write anything of their own.
 */
using System;
using Xamarin.Forms;
using System.Linq;
using Newtonsoft.Json.Linq;
using mobileNSCoreLib.Shared;
using mobileNSCoreLib.Exceptions;
using Acr.UserDialogs;
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;
using teltaRia.Resx;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Counts EVisitInfo rows for this account and company that have no EndDate and IsSend = 0,
        /// and returns true when the count is above zero. A non-empty workOrder narrows the count
        /// to that VisitID. A null or empty workOrder counts any open visit of the account.
        /// </summary>
        public bool CheckUncompleteVisitExists(int currAcc, string workOrder)
        {
            bool ret = false;
            var workWhere = "";

            if (!String.IsNullOrEmpty(workOrder))
            {
                // Doubling each quote keeps an apostrophe inside the SQL literal, so O'1 becomes
                // 'O''1'. The clause starts with " and" so it can be appended directly after
                // IsSend = 0.
                workWhere = String.Format(" and VisitID = '{0}'", workOrder.Replace("'", "''"));
            }
                
            // currAcc and the company OID are formatted into the SQL text as bare numbers. If ACMP
            // does not hold an NSCompany, the as-cast yields null and reading .OID throws.
            using (var query = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select count(*) as CLN from EVisitInfo where CurrAcc = {0} and Company = {1} and EndDate is null and IsSend = 0 {2}",
                currAcc,
                (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID,
                workWhere)))
            {
                // If Read returns no row, ret stays false.
                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Works like the overload above but counts open, unsent visits for every account of the
        /// current company. It returns true if at least one exists.
        /// </summary>
        public bool CheckUncompleteVisitExists()
        {
            bool ret = false;

            using (var query = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select count(*) as CLN from EVisitInfo where Company = {0} and EndDate is null and IsSend = 0", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (query.Read())
                {
                    if (query.GetValueInt32(0) > 0)
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Any OID other than "" is treated as an edit, and that includes null. The old note and
        /// its photos are deleted, and a new note is inserted with a fresh GUID. An edited note
        /// therefore never keeps its old OID.
        /// </summary>
        public void SaveVisitNote(string OID, NSCurrAcc currAcc, int type, string description, string[] photos)
        {
            using (var transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();

                try
                {
                    StartVisit(currAcc);

                    if (OID != "")
                    {
                        // The photos that point to the note through VNote are removed before the
                        // note row itself.
                        using (var command = AppVALVIVIO.dbService.database.CreateCommand("delete from EVisitNotePhotos where VNote = ?"))
                        {
                            command.AddParameter("@VNote", mobileNSCoreLib.Db.DbType.String, OID, 100);
                            command.Execute();
                            command.ClearParamaters();
                        }

                        using (var command = AppVALVIVIO.dbService.database.CreateCommand("delete from EVisitNotes where OID = ?"))
                        {
                            command.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, OID, 100);
                            command.Execute();
                            command.ClearParamaters();
                        }

                        // The log entry uses the account OID rather than the note OID, and it is
                        // written inside the same transaction as the data change.
                        AddSystemLog(enumLogType.Update, ODataService.enumMNo.VisitNote, currAcc.OID, AppLocalization.LOG_NOTESUPDATED);
                    }
                    else
                    {
                        AddSystemLog(enumLogType.Insert, ODataService.enumMNo.VisitNote, currAcc.OID, AppLocalization.LOG_NOTESADDED);
                    }

                    // A new OID is generated on both the insert path and the edit path, and every
                    // photo row below is linked to it.
                    var oidNote = Guid.NewGuid().ToString();
                    var rdate = DateTime.Now;
                    var sSQL = "insert into EVisitNotes (OID, RDate, ActivityID, IsSend, CurrAcc, Type, Description, Company,VisitID)VALUES(?,?,?,?,?,?,?,?, ?)";

                    using (var command = AppVALVIVIO.dbService.database.CreateCommand(sSQL))
                    {
                        command.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, oidNote, 100);
                        command.AddParameter("@RDate", mobileNSCoreLib.Db.DbType.DateTime, rdate);
                        command.AddParameter("@ActivityID", mobileNSCoreLib.Db.DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        command.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.Bool, false);
                        command.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.Number, currAcc.OID);
                        command.AddParameter("@Type", mobileNSCoreLib.Db.DbType.Number, type);
                        command.AddParameter("@Description", mobileNSCoreLib.Db.DbType.String, description, 255);
                        command.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Number, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                        // Unlike SaveSkipReason, this method does not create a VisitID when none
                        // is set. It stores whatever AppVALVIVIO.VisitID.ToString() returns.
                        command.AddParameter("@VisitID", mobileNSCoreLib.Db.DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        command.Execute();
                        command.ClearParamaters();
                    }

                    // Each photo string becomes its own EVisitNotePhotos row. An empty array saves
                    // the note with no photos. A null array throws, which rolls back the whole
                    // save, including the deletes.
                    for (var i = 0; i < photos.Length; i++)
                    {
                        sSQL = "insert into EVisitNotePhotos (OID, VNote, Data, Company)VALUES(?,?,?,?)";

                        using (var command = AppVALVIVIO.dbService.database.CreateCommand(sSQL))
                        {
                            command.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, Guid.NewGuid().ToString());
                            command.AddParameter("@VNote", mobileNSCoreLib.Db.DbType.String, oidNote, 100);
                            command.AddParameter("@Data", mobileNSCoreLib.Db.DbType.String, photos[i], 80000);
                            command.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Number, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                            command.Execute();
                            command.ClearParamaters();
                        }
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failure during rollback is swallowed, so the rethrown message is always
                    // the one from the original error.
                    try
                    {
                        transaction.RollBack();
                    }
                    catch { }

                    // The new Exception keeps only the message, so callers lose the original
                    // exception type, its stack trace and any inner exception.
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the note's photos and then the note itself, logging the delete first within the
        /// same transaction. When OID is "", nothing is logged or deleted and an empty transaction
        /// is committed.
        /// </summary>
        public void DeleteVisitNote(string OID, NSCurrAcc currAcc)
        {
            using (var transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();

                try
                {
                    if (OID != "")
                    {
                        AddSystemLog(enumLogType.Delete, ODataService.enumMNo.VisitNote, currAcc.OID, AppLocalization.LOG_NOTESDELETED);

                        using (var command = AppVALVIVIO.dbService.database.CreateCommand("delete from EVisitNotePhotos where VNote = ?"))
                        {
                            command.AddParameter("@VNote", mobileNSCoreLib.Db.DbType.String, OID, 100);
                            command.Execute();
                            command.ClearParamaters();
                        }

                        using (var command = AppVALVIVIO.dbService.database.CreateCommand("delete from EVisitNotes where OID = ?"))
                        {
                            command.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, OID, 100);
                            command.Execute();
                            command.ClearParamaters();
                        }
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        transaction.RollBack();
                    }
                    catch { }
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Keeps a single skip reason per account. All existing ESkipReason rows for currAcc.OID
        /// are deleted before the new row is inserted. That delete has no Company filter.
        /// StartVisit is skipped only when the VDSRD property is exactly "Y".
        /// </summary>
        public void SaveSkipReason(NSCurrAcc currAcc, int reason, string description)
        {
            using (var transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();

                try
                {
                    if (Convert.ToString(Xamarin.Forms.Application.Current.Properties["VDSRD"]) != "Y")
                        StartVisit(currAcc);

                    AddSystemLog(enumLogType.Insert, ODataService.enumMNo.SkipReason, currAcc.OID, string.Format(AppLocalization.LOG_SKIPREASON, reason));

                    // When no GPS position is stored, or the stored object is not a Position,
                    // latitude and longitude are saved as 0.
                    var position = Xamarin.Forms.Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position;

                    var latitude = position != null ? position.Latitude : 0;
                    var longitude = position != null ? position.Longitude : 0;

                    using (var command = AppVALVIVIO.dbService.database.CreateCommand(String.Format("delete from ESkipReason where CurrAcc = {0}", currAcc.OID)))
                    {
                        command.Execute();
                        command.ClearParamaters();
                    }

                    // A new VisitID is assigned to the static AppVALVIVIO state if none exists.
                    // The assignment stays in place even if the transaction later rolls back.
                    if (!AppVALVIVIO.VisitID.HasValue)
                    {
                        AppVALVIVIO.VisitID = Guid.NewGuid();
                    }

                    var sSQL = "insert into ESkipReason (RDate, VisitID, ActivityID, IsSend, CurrAcc, Reason, Description, Latitude, Longitude, Company)VALUES(?,?,?,?,?,?,?,?,?,?)";

                    using (var command = AppVALVIVIO.dbService.database.CreateCommand(sSQL))
                    {
                        command.AddParameter("@RDate", mobileNSCoreLib.Db.DbType.DateTime, DateTime.Now);
                        command.AddParameter("@VisitID", mobileNSCoreLib.Db.DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        command.AddParameter("@ActivityID", mobileNSCoreLib.Db.DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        command.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.Bool, false);
                        command.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.Number, currAcc.OID);
                        command.AddParameter("@Reason", mobileNSCoreLib.Db.DbType.Number, reason);
                        command.AddParameter("@Description", mobileNSCoreLib.Db.DbType.String, description, 255);
                        command.AddParameter("@Latitude", mobileNSCoreLib.Db.DbType.Real, latitude);
                        command.AddParameter("@Longitude", mobileNSCoreLib.Db.DbType.Real, longitude);
                        command.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Number, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                        command.Execute();
                        command.ClearParamaters();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        transaction.RollBack();
                    }
                    catch { }

                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// SalesOrder and HotSaleLoadingRequest slips go to SaveOrderSlip, and every other slip
        /// type goes to SaveProductSlip.
        /// </summary>
        public void SaveSlip(NSProductSlip slip)
        {
            if (slip.Type == enumSlipType.SalesOrder || slip.Type == enumSlipType.HotSaleLoadingRequest)
                SaveOrderSlip(slip);
            else
                SaveProductSlip(slip);
        }

        /// <summary>
        /// Only SalesOrder is routed to the transactional order save here. A HotSaleLoadingRequest
        /// slip falls through to SaveProductSlip, which differs from how SaveSlip routes it.
        /// </summary>
        public void SaveSlipWithTransaction(NSProductSlip slip)
        {
            if (slip.Type == enumSlipType.SalesOrder)
                SaveOrderSlipWithTransaction(slip);
            else
                SaveProductSlip(slip);
        }
    }
}

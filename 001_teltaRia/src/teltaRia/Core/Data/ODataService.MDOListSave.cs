/*
 * Writes MDO data rows and their photos, and work-order result transactions, into the local
 * database through AppVALVIVIO.dbService.database, and deletes the stored rows for a master key.
 * SaveMDOList inserts one EMDOData row for each selected MDOData under a caller-supplied master
 * key, then inserts that row's non-empty photos linked by the row's freshly generated OID.
 * DeleteMDOData removes the master row and every EMDOData, photo and sign row sharing that master
 * key. SaveWorkOrderTransaction replaces a work-order transaction by deleting and reinserting it
 * inside one database transaction, rolling back on failure. Every insert here stamps the company
 * OID read from the application Properties.
 */
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using System;
using System.Collections.Generic;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {

        #region Addon Save

        /// <summary>
        /// Inserts rows only and never updates, and each call gives every row a new OID, so
        /// repeated saves under the same masterKey add more rows unless the old ones are removed
        /// first, for example with DeleteMDOData, which deletes by the same Master value.
        /// </summary>
        private void SaveMDOList(int MDO, string tabLayoutOID, List<MDOData> dataList, NSCurrAcc currAcc, DateTime rDate, string masterKey, bool isOnlyChanged)
        {
            // The placeholders are unnamed, so the AddParameter calls below must be added in the
            // same order as this column list. Numeric7-12 and Text7-10 come after Bool6 here,
            // which is why their parameters are added after the Bool ones.
            string query = "insert into EMDOData (OID, Master, MDOLayoutTab, KeyOID, Numeric1, Numeric2, Numeric3, Numeric4, Numeric5, Numeric6, Date1, Date2, Date3, Date4, Date5, Text1, Text2, Text3, Text4, Text5, Text6, Note1, Note2, Note3, Lookup1, Lookup2, Lookup3, Lookup4, Lookup5, Lookup6, Lookup7, Lookup8, Lookup9, Lookup10, Lookup11, Lookup12, Bool1, Bool2, Bool3, Bool4, Bool5, Bool6,  Numeric7,Numeric8,Numeric9,Numeric10,Numeric11,Numeric12,Text7,Text8,Text9,Text10, Company)VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?)";
            foreach (MDOData objData in dataList)
            {
                // With isOnlyChanged false every row in dataList is inserted. With it true only
                // rows whose IsRowChanged is set are inserted, and an empty list or no changed
                // rows inserts nothing.
                bool isProcess = true;
                if (isOnlyChanged)
                {
                    isProcess = objData.IsRowChanged;
                }

                if (isProcess)
                {
                    // Generated before the insert because the photo rows below need this same
                    // value in their MDOData column to point back to this row.
                    string newRowOID = Guid.NewGuid().ToString();
                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
                    {
                        cmd.AddParameter("@OID", DbType.String, newRowOID, 100);
                        cmd.AddParameter("@Master", DbType.String, masterKey, 100);
                        cmd.AddParameter("@MDOLayoutTab", DbType.String, tabLayoutOID);
                        // KeyOID keeps the item's own OID, while the OID column gets the new GUID,
                        // so both identities are stored.
                        cmd.AddParameter("@KeyOID", DbType.String, objData.OID, 100);
                        cmd.AddParameter("@Num1", DbType.Double, objData.Numeric1);
                        cmd.AddParameter("@Num2", DbType.Double, objData.Numeric2);
                        cmd.AddParameter("@Num3", DbType.Double, objData.Numeric3);
                        cmd.AddParameter("@Num4", DbType.Double, objData.Numeric4);
                        cmd.AddParameter("@Num5", DbType.Double, objData.Numeric5);
                        cmd.AddParameter("@Num6", DbType.Double, objData.Numeric6);
                        // The fixed date built on each of these five lines is treated as "no date"
                        // and stored as NULL. Any other value is passed through as a nullable
                        // DateTime.
                        cmd.AddParameter("@Date1", DbType.DateTime, (objData.Date1 != new DateTime(1900, 1, 1)) ? (DateTime?)objData.Date1 : null);
                        cmd.AddParameter("@Date2", DbType.DateTime, (objData.Date2 != new DateTime(1900, 1, 1)) ? (DateTime?)objData.Date2 : null);
                        cmd.AddParameter("@Date3", DbType.DateTime, (objData.Date3 != new DateTime(1900, 1, 1)) ? (DateTime?)objData.Date3 : null);
                        cmd.AddParameter("@Date4", DbType.DateTime, (objData.Date4 != new DateTime(1900, 1, 1)) ? (DateTime?)objData.Date4 : null);
                        cmd.AddParameter("@Date5", DbType.DateTime, (objData.Date5 != new DateTime(1900, 1, 1)) ? (DateTime?)objData.Date5 : null);
                        cmd.AddParameter("@Text1", DbType.String, objData.Text1, 255);
                        cmd.AddParameter("@Text2", DbType.String, objData.Text2, 255);
                        cmd.AddParameter("@Text3", DbType.String, objData.Text3, 255);
                        cmd.AddParameter("@Text4", DbType.String, objData.Text4, 255);
                        cmd.AddParameter("@Text5", DbType.String, objData.Text5, 255);
                        cmd.AddParameter("@Text6", DbType.String, objData.Text6, 255);
                        cmd.AddParameter("@Note1", DbType.String, objData.Note1, 16000);
                        cmd.AddParameter("@Note2", DbType.String, objData.Note2, 16000);
                        cmd.AddParameter("@Note3", DbType.String, objData.Note3, 16000);
                        // A missing lookup object is stored as NULL, otherwise only its OID is
                        // stored. Lookup1-5 are given size 100 and Lookup6-12 size 36.
                        cmd.AddParameter("@Lookup1", DbType.String, objData.Lookup1 != null ? objData.Lookup1.OID : null, 100);
                        cmd.AddParameter("@Lookup2", DbType.String, objData.Lookup2 != null ? objData.Lookup2.OID : null, 100);
                        cmd.AddParameter("@Lookup3", DbType.String, objData.Lookup3 != null ? objData.Lookup3.OID : null, 100);
                        cmd.AddParameter("@Lookup4", DbType.String, objData.Lookup4 != null ? objData.Lookup4.OID : null, 100);
                        cmd.AddParameter("@Lookup5", DbType.String, objData.Lookup5 != null ? objData.Lookup5.OID : null, 100);
                        cmd.AddParameter("@Lookup6", DbType.String, objData.Lookup6 != null ? objData.Lookup6.OID : null, 36);
                        cmd.AddParameter("@Lookup7", DbType.String, objData.Lookup7 != null ? objData.Lookup7.OID : null, 36);
                        cmd.AddParameter("@Lookup8", DbType.String, objData.Lookup8 != null ? objData.Lookup8.OID : null, 36);
                        cmd.AddParameter("@Lookup9", DbType.String, objData.Lookup9 != null ? objData.Lookup9.OID : null, 36);
                        cmd.AddParameter("@Lookup10", DbType.String, objData.Lookup10 != null ? objData.Lookup10.OID : null, 36);
                        cmd.AddParameter("@Lookup11", DbType.String, objData.Lookup11 != null ? objData.Lookup11.OID : null, 36);
                        cmd.AddParameter("@Lookup12", DbType.String, objData.Lookup12 != null ? objData.Lookup12.OID : null, 36);
                        cmd.AddParameter("@Bool1", DbType.Boolean, objData.Bool1);
                        cmd.AddParameter("@Bool2", DbType.Boolean, objData.Bool2);
                        cmd.AddParameter("@Bool3", DbType.Boolean, objData.Bool3);
                        cmd.AddParameter("@Bool4", DbType.Boolean, objData.Bool4);
                        cmd.AddParameter("@Bool5", DbType.Boolean, objData.Bool5);
                        cmd.AddParameter("@Bool6", DbType.Boolean, objData.Bool6);
                        cmd.AddParameter("@Num7", DbType.Double, objData.Numeric7);
                        cmd.AddParameter("@Num8", DbType.Double, objData.Numeric8);
                        cmd.AddParameter("@Num9", DbType.Double, objData.Numeric9);
                        cmd.AddParameter("@Num10", DbType.Double, objData.Numeric10);
                        cmd.AddParameter("@Num11", DbType.Double, objData.Numeric11);
                        cmd.AddParameter("@Num12", DbType.Double, objData.Numeric12);
                        // These four text fields are given size 30, unlike Text1-6 at 255.
                        cmd.AddParameter("@Text7", DbType.String, objData.Text7, 30);
                        cmd.AddParameter("@Text8", DbType.String, objData.Text8, 30);
                        cmd.AddParameter("@Text9", DbType.String, objData.Text9, 30);
                        cmd.AddParameter("@Text10", DbType.String, objData.Text10, 30);
                        // Reads the current company from the Xamarin.Forms application Properties
                        // under "ACMP". If that entry is not an NSCompany, the as-cast yields null
                        // and reading OID throws, before the row is written.
                        cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }
                    // Runs only after the row insert above, once per photo of a processed row.
                    // Photos of rows skipped by isOnlyChanged are not saved.
                    foreach (MDODataPhoto picture in objData.PictureDataList)
                    {
                        // Photos with a null or empty Photo string are skipped, so no empty photo
                        // row is written.
                        if (!string.IsNullOrEmpty(picture.Photo))
                        {
                            string queryPic = "insert into EMDODataPhotos (OID, Master, MDOData, MemberID, Data, Company)VALUES(?,?,?,?,?,?)";
                            using (IDbCommand cmdPic = AppVALVIVIO.dbService.database.CreateCommand(queryPic))
                            {
                                cmdPic.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                                cmdPic.AddParameter("@Master", DbType.String, masterKey, 100);
                                // Links the photo to the EMDOData row just inserted, not to the
                                // item's original OID. Master repeats masterKey so DeleteMDOData
                                // can remove photos by master alone.
                                cmdPic.AddParameter("@MDOData", DbType.String, newRowOID, 100);
                                cmdPic.AddParameter("@MemberID", DbType.String, picture.MemberID, 100);
                                cmdPic.AddParameter("@Data", DbType.String, picture.Photo, 80000);
                                cmdPic.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                                cmdPic.Execute();
                                cmdPic.ClearParamaters();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the master row by its OID, then the EMDOData, EMDODataPhotos and EMDODataSigns
        /// rows whose Master equals the same key. A key with no matching rows simply deletes
        /// nothing.
        /// </summary>
        public void DeleteMDOData(string masterKey)
        {
            string query = "delete from EMDODataMaster where OID = ?";
            using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
            {
                cmd.AddParameter("@OID", DbType.String, masterKey, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            // Child tables are matched on their Master column rather than through the data row
            // OIDs, so photos and signs go even though they were linked to data rows by MDOData.
            query = "delete from EMDOData where Master = ?";
            using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
            {
                cmd.AddParameter("@Master", DbType.String, masterKey, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }
            query = "delete from EMDODataPhotos where Master = ?";
            using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
            {
                cmd.AddParameter("@Master", DbType.String, masterKey, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }
            query = "delete from EMDODataSigns where Master = ?";
            using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
            {
                cmd.AddParameter("@Master", DbType.String, masterKey, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }
        }

        #endregion


        #region Work On Site 
        /// <summary>
        /// Saves one work-order result. StartVisit, the delete, the log entry and the insert all
        /// run inside one database transaction, so either all are committed or the transaction is
        /// rolled back.
        /// </summary>
        public void SaveWorkOrderTransaction(NSWorkOrderTransaction transaction)
        {
            using (IDbTransaction dbTrans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                // The transaction is begun explicitly after creation; the commands below are
                // created on the same database object while it is open.
                dbTrans.Begin();
                try
                {
                    //ทำการ Save
                    StartVisit(transaction.WorkOrder.CurrentAccount);

                    // Removes any stored row with this OID first, so the insert below acts as a
                    // replace, and saving the same transaction again leaves a single row.
                    string query = "delete from EWorkOrderTransaction where OID = ? ";
                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
                    {
                        cmd.AddParameter("@OID", DbType.String, transaction.OID, 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }
                    // The log entry is written inside the same transaction, so a later failure in
                    // the insert rolls it back as well.
                    AddSystemLog(enumLogType.Insert, enumMNo.WorkOrderResult, transaction.WorkOrder.CurrentAccount.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.LBL_DUTIES, transaction.WorkOrder.OID));

                    query = "insert into EWorkOrderTransaction (OID, WorkOrder, ActualDate, ClosureState, ClosureStateDescription, ClosureDescription,ClosureAddGroup, ContactPerson, AppointmentDate, Status, IsSend, ProcessType, FormNo, Company)VALUES(?,?,?,?,?,?,?,?,?,?,?, ?,?,?)";
                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
                    {
                        cmd.AddParameter("@OID", DbType.String, transaction.OID, 100);
                        cmd.AddParameter("@WorkOrder", DbType.String, transaction.WorkOrder.OID, 100);
                        // ActualDate is always the device time at saving, not a value taken from
                        // the transaction object.
                        cmd.AddParameter("@ActualDate", DbType.DateTime, DateTime.Now);
                        cmd.AddParameter("@ClosureState", DbType.Int32, transaction.ClosureState);
                        cmd.AddParameter("@ClosureStateDescription", DbType.Int32, transaction.ClosureStateDescription);
                        cmd.AddParameter("@ClosureDescription", DbType.String, transaction.ClosureDescription, 8000);
                        cmd.AddParameter("@ClosureAddGroup", DbType.Int32, transaction.AddGroup);
                        cmd.AddParameter("@ContactPerson", DbType.String, transaction.ContactPerson, 255);
                        cmd.AddParameter("@AppointmentDate", DbType.DateTime, transaction.AppointmentDate);
                        cmd.AddParameter("@Status", DbType.Int32, (int)transaction.Status);
                        // Each save stores IsSend as false, including a re-save of a row that was
                        // stored before.
                        cmd.AddParameter("@IsSend", DbType.Boolean, false);
                        cmd.AddParameter("@ProcessType", DbType.Int32, transaction.ProcessType);
                        cmd.AddParameter("@FormNo", DbType.String, transaction.FormNo, 60);
                        cmd.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }
                    // Commit is reached only if every step above succeeded; any exception skips it
                    // and goes to the rollback below.
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback errors are swallowed so they cannot hide the original failure. The
                    // caller then gets a plain Exception carrying only the original message.
                    try
                    {
                        dbTrans.RollBack();
                    }
                    catch { }
                    throw new Exception(ex.Message);
                }
            }
        }
        #endregion

    }
}

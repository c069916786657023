/*
 * Writes collection, expense and task-answer records into the local database, with one transaction
 * per call. Every method creates a transaction from AppVALVIVIO.dbService.database and runs
 * parameterized delete and insert commands inside it. It commits at the end; on any exception it
 * rolls back and rethrows a new Exception that carries only the original message. Edits are done
 * as delete-then-insert, and the ECurrAccTransactionUsage and EDutyAnswer deletes remove only rows
 * with IsSend = 0. Company and branch come from the ACMP and ABCH app properties, and ActivityID
 * and VisitID from AppVALVIVIO, so these must be set before any save.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using teltaRia.Core.Objects;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Forms;
using Xamarin.Essentials;
using teltaRia.Resx;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {

        /// <summary>
        /// Stores record as an ECollection row for currAcc, plus one ECurrAccTransactionUsage row
        /// per closed transaction, and logs the change under enumMNo.PNote. For an existing record
        /// (IsNew false), the old collection row and its unsent usage rows are deleted first and
        /// the same OID is inserted again, so the OID stays stable across edits. The record is
        /// changed in place: RDate is set to now, and a non-positive ExRate becomes 1.
        /// </summary>
        public void SavePNoteCollection(NSCollection record, NSCurrAcc currAcc)
        {
            // The using block disposes the transaction after it is committed or rolled back.
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                // All deletes and inserts below run between Begin and Commit, so a failure at any
                // step leaves the old rows in place instead of half replaced.
                trans.Begin();

                try
                {
                    // RDate is stamped with the device's local time on every save, so an edit
                    // replaces the earlier record date.
                    record.RDate = DateTime.Now;
                    // StartVisit runs for the record's VCurrAcc only when OFV converts to false;
                    // Convert.ToBoolean turns a null value into false, so a null OFV also starts a
                    // visit.
                    if (!Convert.ToBoolean(AppVALVIVIO.Current.Properties["OFV"]))
                    {
                        StartVisit(record.VCurrAcc);
                    }
                    // An edit first removes the old ECollection row, then only the usage rows not
                    // yet sent, so closings that were already sent remain and the new
                    // ClosedTransactions list is added beside them.
                    if (!record.IsNew)
                    {
                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from ECollection where OID = ?"))
                        {
                            comm.AddParameter("@OID", DbType.String, record.OID, 100);
                            comm.Execute();
                            comm.ClearParamaters();
                        }
                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccTransactionUsage where SourceOID = ? and IsSend = 0"))
                        {
                            comm.AddParameter("@OID", DbType.String, record.OID, 100);
                            comm.Execute();
                            comm.ClearParamaters();
                        }
                        // The update log carries both the new Amount and OldAmount, so the change
                        // in value can be read from the log; a new record logs only Amount.
                        AddSystemLog(enumLogType.Update, enumMNo.PNote, currAcc.OID, string.Format(AppLocalization.LOG_RECORDUPDATED, AppLocalization.BTN_PNOTECOLLECTION, record.OID), (double)record.Amount, record.OldAmount);
                    }
                    else
                    {
                        AddSystemLog(enumLogType.Insert, enumMNo.PNote, currAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.BTN_PNOTECOLLECTION, record.OID), (double)record.Amount);
                    }

                    // Descp is sized to 100 characters, so a longer description is cut to its
                    // first 100; for example, a 130-character text keeps characters 0 to 99. A
                    // null description passes through. Only the local copy is cut;
                    // record.Description keeps its full text.
                    string description = record.Description;
                    if (description != null && description.Length > 100) description = description.Substring(0, 100);

                    // A zero or negative exchange rate is replaced on the record itself, so an
                    // ExRate of -2 is stored as 1 and stays 1 on the record after the call.
                    if (record.ExRate <= 0) record.ExRate = 1;

                    // 22 columns against 22 markers (10 + 10 + 1 + 1).
                    string commText = @"insert into ECollection(OID, RDate, ActivityID, IsSend, CType, CurrAcc, Descp, ReceiptNo, SpecCode, ProjectCode, DueDate, PaymentPlace, AccountNo, IBAN, Debtor, Amount, IsEnd, VCurrAcc, Company, Branch, ExRate, VisitID)" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?, ?)";

                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                    {
                        // The SQL has only ? markers, so values line up by the order of the
                        // AddParameter calls, and that order must follow the column list above.
                        comm.AddParameter("@OID", DbType.String, record.OID, 100);
                        comm.AddParameter("@RDate", DbType.DateTime, record.RDate);
                        // VisitID is read below, after StartVisit above may have run for this
                        // save.
                        comm.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        // New rows always start unsent, which is the state the usage delete on
                        // edit matches.
                        comm.AddParameter("@IsSend", DbType.Boolean, false);
                        comm.AddParameter("@CType", DbType.Int32, (int)record.Type);
                        // CurrAcc comes from the currAcc argument while VCurrAcc comes from
                        // record.VCurrAcc, so the two can differ; record.VCurrAcc must be non-null
                        // or .OID throws and the save rolls back.
                        comm.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        comm.AddParameter("@Descp", DbType.String, description, 100);
                        comm.AddParameter("@ReceiptNo", DbType.String, record.ReceiptNumber, 30);
                        comm.AddParameter("@SpecCode", DbType.Int32, record.SpecCode);
                        comm.AddParameter("@ProjectCode", DbType.Int32, record.ProjectCode);
                        comm.AddParameter("@DueDate", DbType.DateTime, record.DueDate);
                        comm.AddParameter("@PaymentPlace", DbType.String, record.PaymentPlace, 100);
                        comm.AddParameter("@AccountNo", DbType.String, record.AccountNo, 100);
                        comm.AddParameter("@IBAN", DbType.String, record.IBANNo, 60);
                        comm.AddParameter("@Debtor", DbType.String, record.Debtor, 100);
                        comm.AddParameter("@Amount", DbType.Double, record.Amount);
                        comm.AddParameter("@IsEnd", DbType.Boolean, record.IsEnd);
                        comm.AddParameter("@VCurrAcc", DbType.Int32, record.VCurrAcc.OID);
                        // Company and Branch are read with as casts; if a property does not hold
                        // an object of that type, the cast yields null, .OID throws, and the whole
                        // save rolls back.
                        comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                        comm.AddParameter("@Branch", DbType.Int32, (AppVALVIVIO.Current.Properties["ABCH"] as NSBranch).OID);
                        comm.AddParameter("@ExRate", DbType.Double, record.ExRate);
                        comm.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    // Each closed transaction becomes one usage row with a fresh GUID, with
                    // TargetOID set to the closed transaction and SourceOID to this collection.
                    // For example, two closed items of 50 and 30 give two rows with Amount 50 and
                    // 30 and the same SourceOID. An empty list writes none.
                    for (var i = 0; i < record.ClosedTransactions.Count; i++)
                    {
                        commText = @"insert into ECurrAccTransactionUsage(OID, TargetOID, SourceOID, IsSend, Amount, IsLocal, Company)" +
                        "VALUES(?,?,?,?,?,?,?)";

                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                        {
                            comm.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                            comm.AddParameter("@TargetOID", DbType.String, record.ClosedTransactions[i].OID.ToString(), 100);
                            // SourceOID holds the same string written as ECollection.OID above,
                            // which is what the SourceOID delete matches on the next edit or
                            // delete.
                            comm.AddParameter("@SourceOID", DbType.String, record.OID.ToString(), 100);
                            comm.AddParameter("@IsSend", DbType.Boolean, false);
                            comm.AddParameter("@Amount", DbType.Double, record.ClosedTransactions[i].ClosedAmount);
                            // IsLocal is set to true, and DeleteCollection removes only usage rows
                            // with IsLocal = 1 and IsSend = 0.
                            comm.AddParameter("@IsLocal", DbType.Boolean, true);
                            comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                            comm.Execute();
                            comm.ClearParamaters();
                        }
                    }
                    // Commit comes only after every row is written.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback also undoes the deletes, so a failed edit keeps the old row. The
                    // rethrow builds a new Exception from the message alone, so the original type,
                    // inner exception and stack are not kept.
                    trans.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }
        /// <summary>
        /// Follows the same flow as SavePNoteCollection for a collection logged under
        /// enumMNo.CreditC with the BTN_CCCOLLECTION label. Its ECollection row stores
        /// CreditCardPlan, Currency and PaymentPlace, and leaves out the due date, account, IBAN,
        /// debtor and IsEnd fields.
        /// </summary>
        public void SaveBankCCollection(NSCollection record, NSCurrAcc currAcc)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();

                try
                {
                    record.RDate = DateTime.Now;
                    // Same OFV check and StartVisit call as in SavePNoteCollection.
                    if (!Convert.ToBoolean(AppVALVIVIO.Current.Properties["OFV"]))
                    {
                        StartVisit(record.VCurrAcc);
                    }
                    // As in SavePNoteCollection, an edit removes the old row and its unsent usage
                    // rows, then inserts again under the same OID.
                    if (!record.IsNew)
                    {
                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from ECollection where OID = ?"))
                        {
                            comm.AddParameter("@OID", DbType.String, record.OID, 100);
                            comm.Execute();
                            comm.ClearParamaters();
                        }
                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccTransactionUsage where SourceOID = ? and IsSend = 0"))
                        {
                            comm.AddParameter("@OID", DbType.String, record.OID, 100);
                            comm.Execute();
                            comm.ClearParamaters();
                        }
                        AddSystemLog(enumLogType.Update, enumMNo.CreditC, currAcc.OID, string.Format(AppLocalization.LOG_RECORDUPDATED, AppLocalization.BTN_CCCOLLECTION, record.OID), (double)record.Amount, record.OldAmount);
                    }
                    else
                    {
                        AddSystemLog(enumLogType.Insert, enumMNo.CreditC, currAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.BTN_CCCOLLECTION, record.OID), (double)record.Amount);
                    }

                    string description = record.Description;
                    if (description != null && description.Length > 100) description = description.Substring(0, 100);

                    if (record.ExRate <= 0) record.ExRate = 1;

                    // 19 columns against 19 markers (10 + 6 + 1 + 2); PaymentPlace comes last in
                    // the list, so its parameter is added last below.
                    string commText = @"insert into ECollection(OID, RDate, ActivityID, IsSend, CType, CurrAcc, Descp, ReceiptNo, SpecCode, ProjectCode, CreditCardPlan, Amount, VCurrAcc, Company, Branch, Currency, ExRate, VisitID, PaymentPlace)" +
                  "VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?, ?, ?,?)";
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                    {
                        comm.AddParameter("@OID", DbType.String, record.OID, 100);
                        comm.AddParameter("@RDate", DbType.DateTime, record.RDate);
                        comm.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        comm.AddParameter("@IsSend", DbType.Boolean, false);
                        comm.AddParameter("@CType", DbType.Int32, (int)record.Type);
                        comm.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        comm.AddParameter("@Descp", DbType.String, description, 100);
                        comm.AddParameter("@ReceiptNo", DbType.String, record.ReceiptNumber, 30);
                        comm.AddParameter("@SpecCode", DbType.Int32, record.SpecCode);
                        comm.AddParameter("@ProjectCode", DbType.Int32, record.ProjectCode);
                        comm.AddParameter("@CreditCardPlan", DbType.Int32, record.CreditCardPlan);
                        comm.AddParameter("@Amount", DbType.Double, record.Amount);
                        comm.AddParameter("@VCurrAcc", DbType.Int32, record.VCurrAcc.OID);
                        comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                        comm.AddParameter("@Branch", DbType.Int32, (AppVALVIVIO.Current.Properties["ABCH"] as NSBranch).OID);
                        // Currency is stored next to the ExRate that was set to 1 above when it
                        // was not positive.
                        comm.AddParameter("@Currency", DbType.Int32, record.Currency);
                        comm.AddParameter("@ExRate", DbType.Double, record.ExRate);

                        comm.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        comm.AddParameter("@PaymentPlace", DbType.String, record.PaymentPlace, 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    // Usage rows are written the same way as in SavePNoteCollection, one per
                    // closed transaction.
                    for (var i = 0; i < record.ClosedTransactions.Count; i++)
                    {
                        commText = @"insert into ECurrAccTransactionUsage(OID, TargetOID, SourceOID, IsSend, Amount, IsLocal, Company)" +
                        "VALUES(?,?,?,?,?,?,?)";

                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                        {
                            comm.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                            comm.AddParameter("@TargetOID", DbType.String, record.ClosedTransactions[i].OID.ToString(), 100);
                            comm.AddParameter("@SourceOID", DbType.String, record.OID.ToString(), 100);
                            comm.AddParameter("@IsSend", DbType.Boolean, false);
                            comm.AddParameter("@Amount", DbType.Double, record.ClosedTransactions[i].ClosedAmount);
                            comm.AddParameter("@IsLocal", DbType.Boolean, true);
                            comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                            comm.Execute();
                            comm.ClearParamaters();
                        }
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }
        /// <summary>
        /// Removes a collection row and the usage rows it created that are both local and unsent,
        /// then logs the deletion under a module and label chosen from the collection type. Usage
        /// rows that were sent or are not local are kept.
        /// </summary>
        public void DeleteCollection(NSCollection collection)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();

                try
                {
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from ECollection where OID = ?"))
                    {
                        comm.AddParameter("@OID", DbType.String, collection.OID, 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    // Unlike the edit path in the save methods, this delete also requires IsLocal
                    // = 1.
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccTransactionUsage where SourceOID = ? and IsLocal=1 and IsSend = 0"))
                    {
                        comm.AddParameter("@OID", DbType.String, collection.OID, 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    // CashC is the default module, so a type outside the four handled here is
                    // logged as CashC with an empty label.
                    enumMNo m = enumMNo.CashC;
                    string description = "";
                    if (collection.Type == enumCollectionType.Cash)
                    {
                        m= enumMNo.CashC;
                        description = AppLocalization.BTN_CASHCOLLECTION;
                    }
                    else if (collection.Type == enumCollectionType.CreditCard)
                    {
                        m= enumMNo.CreditC;
                        description = AppLocalization.BTN_CCCOLLECTION;
                    }
                    else if (collection.Type == enumCollectionType.Check)
                    {
                        m = enumMNo.Check;
                        description = AppLocalization.BTN_CHECKCOLLECTION;
                    }
                    else if (collection.Type == enumCollectionType.PNote)
                    {
                        m = enumMNo.PNote;
                        description = AppLocalization.BTN_PNOTECOLLECTION;
                    }

                    // The log reads collection.CurrAcc, so the collection passed in must have its
                    // account set; the logged amount is the collection's Amount.
                    AddSystemLog(enumLogType.Delete,m, collection.CurrAcc.OID, string.Format(AppLocalization.LOG_RECORDDELETED, description, collection.OID), (double)collection.Amount);

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes an expense as an EExpenseTr row; when the record is not new, it first removes the
        /// earlier row with the same OID. Unlike the collection saves, it starts no visit, writes
        /// no system log and adds no usage rows.
        /// </summary>
        public void SaveExpense(NSCollection record)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();

                try
                {
                    // RDate is reset to the current local time on every save, including edits.
                    record.RDate = DateTime.Now;

                    if (!record.IsNew)
                    {

                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from EExpenseTr where OID = ?"))
                        {
                            comm.AddParameter("@OID", DbType.String, record.OID, 100);
                            comm.Execute();
                            comm.ClearParamaters();
                        }                    
                    }
                    string description = record.Description;
                    if (description != null && description.Length > 100) description = description.Substring(0, 100);

                    if (record.ExRate <= 0) record.ExRate = 1;

                    // 13 columns against 13 markers (10 + 3).
                    string commText = @"insert into EExpenseTr(OID, RDate, ActivityID, IsSend, ExpenseDef, Descp, ReceiptNo, SpecCode, ProjectCode, Amount, Company, Branch, VisitID)" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?)";
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                    {
                        comm.AddParameter("@OID", DbType.String, record.OID, 100);
                        comm.AddParameter("@RDate", DbType.DateTime, record.RDate);
                        comm.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        comm.AddParameter("@IsSend", DbType.Boolean, false);
                        // The expense definition comes from CreditCardPlan, and reading .Value
                        // requires it to hold a value; otherwise the exception rolls the save
                        // back.
                        comm.AddParameter("@ExpenseDef", DbType.Int32, record.CreditCardPlan.Value);
                        comm.AddParameter("@Descp", DbType.String, description, 100);
                        comm.AddParameter("@ReceiptNo", DbType.String, record.ReceiptNumber, 30);
                        comm.AddParameter("@SpecCode", DbType.Int32, record.SpecCode);
                        comm.AddParameter("@ProjectCode", DbType.Int32, record.ProjectCode);
                        comm.AddParameter("@Amount", DbType.Double, record.Amount);
                        comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                        comm.AddParameter("@Branch", DbType.Int32, (AppVALVIVIO.Current.Properties["ABCH"] as NSBranch).OID);
                        comm.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                   
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }
        /// <summary>
        /// Deletes the EExpenseTr row with the given OID and logs a fixed message with account -1
        /// and amount 0. An OID that matches no row still logs and commits.
        /// </summary>
        public void DeleteExpense(String OID)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();

                try
                {
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from EExpenseTr where OID = ?"))
                    {
                        comm.AddParameter("@OID", DbType.String, OID, 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                   
                    AddSystemLog(enumLogType.Delete, enumMNo.Expense, -1, "Expense Deleted!", 0);

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Replaces the stored answer to a task. It deletes the unsent EDutyAnswer row and the
        /// photo and data rows keyed by task.EAnswer.OID, then inserts a new answer under a fresh
        /// GUID together with its photos and data values. When currAcc is null, no visit is
        /// started, CurrAcc is stored as null, VisitID is stored as an empty string, and the log
        /// label gets a [G] suffix.
        /// </summary>
        public void SaveTaskAnswer(NSTask task, NSCurrAcc currAcc)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();

                try
                {
                    if (currAcc != null)
                    {
                        StartVisit(currAcc);
                    }

                    // Only an unsent answer row is removed here, but the photo and data deletes
                    // below have no IsSend filter, so they clear the child rows of the old answer
                    // OID in either case.
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from EDutyAnswer where OID = ? and IsSend = 0"))
                    {
                        comm.AddParameter("@OID", DbType.String, task.EAnswer.OID, 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from EDutyAnswerPhotos where DutyAnswer = ? "))
                    {
                        comm.AddParameter("@DutyAnswer", DbType.String, task.EAnswer.OID, 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand("delete from EDutyAnswerData where DutyAnswer = ? "))
                    {
                        comm.AddParameter("@DutyAnswer", DbType.String, task.EAnswer.OID, 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    if (currAcc != null)
                    {
                        AddSystemLog(enumLogType.Insert, enumMNo.Task, currAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.LBL_DUTIES, task.OID));
                    }
                    else
                    {
                        AddSystemLog(enumLogType.Insert, enumMNo.Task, null, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.LBL_DUTIES + "[G]", task.OID));
                    }
                    // The new answer row and all its child rows share this fresh GUID, not
                    // task.EAnswer.OID.
                    string dutyAnswer = Guid.NewGuid().ToString();
                    DateTime RDate = DateTime.Now;
                    string commText = @"insert into EDutyAnswer (OID, RDate, ActivityID, IsSend, DutyAnswer, AnswerType, Duty, CurrAcc, Note, Company, Branch, VisitID)" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?,?, ?)";
                    using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                    {
                        comm.AddParameter("@OID", DbType.String, dutyAnswer, 100);
                        comm.AddParameter("@RDate", DbType.DateTime, RDate);
                        comm.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        comm.AddParameter("@IsSend", DbType.Boolean, false);
                        comm.AddParameter("@DutyAnswer", DbType.Int32, task.EAnswer.TaskAnswerOID);
                        // The chosen answer must exist in task.Answers so its AnswerType can be
                        // read; if none matches, the localized save-error message is thrown and
                        // the catch rolls back the deletes above.
                        var taskAnswer = task.Answers.Find(x => x.OID == task.EAnswer.TaskAnswerOID);
                        if (taskAnswer == null)
                            throw new Exception(AppLocalization.MSG_ERRWHLSAVE);

                        comm.AddParameter("@AnswerType", DbType.Int32, (int)taskAnswer.AnswerType);
                        comm.AddParameter("@Duty", DbType.Int32, task.OID);
                        if (currAcc != null)
                            comm.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        else
                            comm.AddParameter("@CurrAcc", DbType.Int32, null);

                        comm.AddParameter("@Note", DbType.String, task.EAnswer.Note, 8000);
                        comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                        comm.AddParameter("@Branch", DbType.Int32, (AppVALVIVIO.Current.Properties["ABCH"] as NSBranch).OID);
                        if (currAcc != null)
                            comm.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        else
                            comm.AddParameter("@VisitID", DbType.String, "", 100);
                        comm.Execute();
                        comm.ClearParamaters();
                    }
                    // Each photo becomes one row keyed to dutyAnswer, with Data sent as a string
                    // sized to 80000. An empty Photos list writes no rows.
                    for (var i = 0; i < task.EAnswer.Photos.Count; i++)
                    {
                        commText = @"insert into EDutyAnswerPhotos (OID, DutyAnswer, Data, Company, Branch)" +
                        "VALUES(?,?,?,?,?)";
                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                        {
                            comm.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString());
                            comm.AddParameter("@DutyAnswer", DbType.String, dutyAnswer, 100);
                            comm.AddParameter("@Data", DbType.String, task.EAnswer.Photos[i].Data, 80000);
                            comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                            comm.AddParameter("@Branch", DbType.Int32, (AppVALVIVIO.Current.Properties["ABCH"] as NSBranch).OID);
                            comm.Execute();
                            comm.ClearParamaters();
                        }
                    }
                    // Writes one EDutyAnswerData row per data entry, carrying all four typed
                    // values (text, date, number, bool) whatever the entry holds; the entry's
                    // Data.OID fills the DutyData column by position.
                    for (var i = 0; i < task.EAnswer.Datas.Count; i++)
                    {
                        commText = @"insert into EDutyAnswerData (OID, DutyAnswer, DutyData, TextValue, DateValue, NumericValue, BoolValue, Company, Branch)" +
                        "VALUES(?,?,?,?,?,?,?,?,?)";
                        

                        using (IDbCommand comm = AppVALVIVIO.dbService.database.CreateCommand(commText))
                        {
                            comm.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString());
                            comm.AddParameter("@DutyAnswer", DbType.String, dutyAnswer, 100);
                            comm.AddParameter("@DataData", DbType.Int32, task.EAnswer.Datas[i].Data.OID);
                            comm.AddParameter("@TextValue", DbType.String, task.EAnswer.Datas[i].TextVal, 255);
                            comm.AddParameter("@DateValue", DbType.DateTime, task.EAnswer.Datas[i].DateTimeVal);
                            comm.AddParameter("@NumericValue", DbType.Double, task.EAnswer.Datas[i].NumbericVal);
                            comm.AddParameter("@BoolValue", DbType.Boolean, task.EAnswer.Datas[i].BoolVal);
                            comm.AddParameter("@Company", DbType.Int32, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);
                            comm.AddParameter("@Branch", DbType.Int32, (AppVALVIVIO.Current.Properties["ABCH"] as NSBranch).OID);

                            comm.Execute();
                            comm.ClearParamaters();
                        }
                    }
               
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // RollBack is wrapped so that an error while rolling back is swallowed and the
                    // caller still receives the original message.
                    try
                    {
                        trans.RollBack();
                    }
                    catch { }
                    throw new Exception(ex.Message);
                }
            }
        }

    }
}

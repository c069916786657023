/*
 * Saves cash, credit-card and check collections to the local database, and stamps a document
 * number onto an account's unsent records. Each save method runs inside one local transaction and
 * follows the same order. It sets the record date, may start a visit, and, for an edited record,
 * deletes the old row and its unsent usage rows. It then writes a log entry, inserts the
 * collection row, inserts one usage row per closed transaction, and commits. Company, branch and
 * the "OFV" flag are read from Application.Current.Properties, and activity and visit identifiers
 * are read from AppVALVIVIO. Any failure rolls back and reaches the caller as a plain Exception
 * carrying only the original message.
 */
using teltaRia.Resx;
using mobileNSCoreLib.Db;
using System;
using System.Linq;
using Xamarin.Forms;
using Newtonsoft.Json;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Core.Data.AccessControlSystem;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Assigns documentNo to every unsent product slip of the account that has no document
        /// number yet. It also writes the same value into BankBranch of the account's unsent CType
        /// 0 collections whose BankBranch is empty. Both updates and the log entry succeed or fail
        /// together.
        /// </summary>
        public void SetVisitPrinted(int currAcc, String documentNo)
        {
            // One transaction covers both updates. If the second update or the log call throws,
            // RollBack also undoes the first update.
            using (IDbTransaction transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();
                try
                {
                        // These two values feed only the log entry. They are fixed to the invoice
                        // values whatever rows the updates actually touch.
                        ODataService.enumMNo docinfo = ODataService.enumMNo.Invoice;
                        String docdescp = AppLocalization.LBL_SALESINVOICE;
                        
                        // IFNULL(DocumentNo,'') = '' matches both NULL and empty strings, so rows
                        // that already have a number keep it. For example, a slip with DocumentNo
                        // NULL and IsSend 0 receives documentNo, while a slip already holding a
                        // number, or one with IsSend 1, is left unchanged. A second call with a
                        // different number therefore changes nothing that the first call already
                        // filled.
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("update EProductSlip set DocumentNo = ? where CurrAcc = ? and IFNULL(DocumentNo,'') = '' and IsSend = 0"))
                        {
                            cmd.AddParameter("@DocumentNo", DbType.String, documentNo, 30);
                            cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                       
                        // Only collections with CType 0 are touched, and only while BankBranch is
                        // NULL or empty. Check collections saved below write their own BankBranch
                        // from the record, so a non-empty value there is never overwritten by this
                        // update.
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("update ECollection set BankBranch = ? where CurrAcc = ? and CType = 0 and IFNULL(BankBranch,'') = '' and IsSend = 0"))
                        {
                            cmd.AddParameter("@BankBranch", DbType.String, documentNo, 30);
                            cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                        // The log call sits inside the try block before Commit. If logging throws,
                        // both updates are rolled back.
                        AddSystemLog(enumLogType.Update, docinfo, currAcc, docdescp + "," + documentNo + " => VISIT PRINTED! ", 0, 0);
                        transaction.Commit();
               }
                catch (Exception ex)
                {
                    // RollBack runs before the rethrow, so a failure leaves no partial update
                    // behind. The caller receives a new Exception that carries only ex.Message.
                    transaction.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }
        /// <summary>
        /// Stores a cash collection. An edit is handled as delete plus re-insert under the same
        /// OID, so the row always ends up holding the current field values.
        /// </summary>
        public void SaveCashCollection(NSCollection record, NSCurrAcc currAcc)
        {
            using (IDbTransaction transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();
                try
                {
                    // RDate is overwritten with the current time on every save, including edits.
                    // The original timestamp is not carried into the re-inserted row.
                    record.RDate = DateTime.Now;
                    // When the "OFV" property converts to false, StartVisit runs for the visited
                    // account before anything is written. Convert.ToBoolean turns a null value
                    // into false, but a missing key makes the dictionary indexer throw, which
                    // rolls the transaction back.
                    if (!Convert.ToBoolean(Application.Current.Properties["OFV"]))
                        StartVisit(record.VCurrAcc);

                    String xSql = "";

                    // For an existing record, the previous collection row and its usage rows with
                    // IsSend = 0 are deleted first. Usage rows already sent stay in place, and the
                    // rows inserted later are added alongside them. The delete and the insert
                    // share this transaction, so a failed insert restores the deleted row.
                    if (!record.IsNew)
                    {
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECollection where OID = ?"))
                        {
                            cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccTransactionUsage where SourceOID = ? and IsSend = 0"))
                        {
                            cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                        // The update log passes both the new Amount and record.OldAmount, so the
                        // entry shows the change in value.
                        AddSystemLog(enumLogType.Update, ODataService.enumMNo.CashC , currAcc.OID, string.Format(AppLocalization.LOG_RECORDUPDATED, AppLocalization.BTN_CASHCOLLECTION, record.OID), record.Amount, record.OldAmount);
                    }
                    else
                        AddSystemLog(enumLogType.Insert, ODataService.enumMNo.CashC , currAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.BTN_CASHCOLLECTION, record.OID), record.Amount, null);

                    
                    // The description is cut to its first 100 characters to match the size given
                    // to the Descp parameter. A null description passes through unchanged.
                    String tDesc = record.Description;
                    if (tDesc != null)
                        if (tDesc.Length > 100)
                            tDesc = tDesc.Substring(0, 100);     

                    // A zero or negative ExRate is replaced with 1 on the caller's record itself.
                    // For example, ExRate 0 is stored as 1, and record.ExRate reads 1 after the
                    // call.
                    if (record.ExRate <= 0)
                        record.ExRate = 1;

                    // The statement has 17 columns and 17 placeholders, and the AddParameter calls
                    // below follow the same order. Columns, placeholders and parameter calls must
                    // all be changed together.
                    xSql = "insert into ECollection(OID, RDate, ActivityID, IsSend, CType, CurrAcc, Descp, ReceiptNo, SpecCode, ProjectCode, Amount, VCurrAcc, Company, Branch, Currency, ExRate, VisitID)" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?,?, ?,?, ?)";

                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(xSql))
                    {
                        cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                        cmd.AddParameter("@RDate", DbType.Date, record.RDate);
                        // ActivityID and VisitID come from application-wide state, not from the
                        // record. Every collection saved during the same activity and visit shares
                        // them.
                        cmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        cmd.AddParameter("@IsSend", DbType.Boolean, false);
                        // CType is taken from record.Type, so the caller decides the stored type.
                        // This method does not fix it to a cash value.
                        cmd.AddParameter("@CType", DbType.Int32, (Int32)record.Type);
                        // CurrAcc comes from the currAcc argument, while VCurrAcc below comes from
                        // record.VCurrAcc. The two may be different accounts.
                        cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        cmd.AddParameter("@Descp", DbType.String, tDesc, 100);
                        cmd.AddParameter("@ReceiptNo", DbType.String, record.ReceiptNumber, 30);
                        cmd.AddParameter("@SpecCode", DbType.Int32, record.SpecCode);
                        cmd.AddParameter("@ProjectCode", DbType.Int32, record.ProjectCode);
                        cmd.AddParameter("@Amount", DbType.Double, record.Amount);
                        cmd.AddParameter("@VCurrAcc", DbType.Int32, record.VCurrAcc.OID);
                        // Company and branch are cast from the "ACMP" and "ABCH" properties. A
                        // missing key or a wrong type throws, and the whole save is rolled back.
                        cmd.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                        cmd.AddParameter("@Branch", DbType.Int32, ((NSBranch)Application.Current.Properties["ABCH"]).OID);
                        cmd.AddParameter("@Currency", DbType.Int32, record.Currency);
                        cmd.AddParameter("@ExRate", DbType.Double, record.ExRate);
                        cmd.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    // Writes one usage row for each closed transaction, linking it to this
                    // collection. For example, two closed transactions with ClosedAmount 40 and 60
                    // produce two rows with those amounts, each with a fresh Guid OID. An empty
                    // list writes no usage rows.
                    for (int i=0; i<record.ClosedTransactions.Count; i++)
                    {
                        xSql = "insert into ECurrAccTransactionUsage(OID, TargetOID, SourceOID, IsSend, Amount, IsLocal, Company)" +
                        "VALUES(?,?,?,?,?,?,?)";

                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(xSql))
                        {
                            cmd.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                            // TargetOID is the closed transaction and SourceOID is this
                            // collection. The delete at the top of the method relies on SourceOID
                            // to find these rows on a later edit.
                            cmd.AddParameter("@TargetOID", DbType.String, record.ClosedTransactions[i].OID.ToString(), 100);
                            cmd.AddParameter("@SourceOID", DbType.String, record.OID.ToString(), 100);
                            cmd.AddParameter("@IsSend", DbType.Boolean, false);
                            cmd.AddParameter("@Amount", DbType.Double, record.ClosedTransactions[i].ClosedAmount);
                            // Rows created here are marked local and unsent.
                            cmd.AddParameter("@IsLocal", DbType.Boolean, true);
                            cmd.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                    }
                   // Commit runs only after the collection row and all its usage rows are written,
                   // so a failure on any usage row discards the collection row as well.
                   transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Stores a credit-card collection with the same steps, ordering and edit handling as the
        /// cash save. The differences are an extra CreditCardPlan column and log entries under
        /// CreditC with the credit-card label.
        /// </summary>
        public void SaveCreditCCollection(NSCollection record, NSCurrAcc currAcc)
        {
            using (IDbTransaction transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();
                try
                {
                    record.RDate = DateTime.Now;
                    if (!Convert.ToBoolean(Application.Current.Properties["OFV"]))
                        StartVisit(record.VCurrAcc);

                    String xSql = "";

                    // An edit deletes the old row and its unsent usage rows before re-inserting,
                    // exactly as in the cash save.
                    if (!record.IsNew)
                    {
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECollection where OID = ?"))
                        {
                            cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccTransactionUsage where SourceOID = ? and IsSend = 0"))
                        {
                            cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                        AddSystemLog(enumLogType.Update, ODataService.enumMNo.CreditC, currAcc.OID, string.Format(AppLocalization.LOG_RECORDUPDATED, AppLocalization.BTN_CCCOLLECTION, record.OID), record.Amount, record.OldAmount);
                    }
                    else
                        AddSystemLog(enumLogType.Insert, ODataService.enumMNo.CreditC, currAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.BTN_CCCOLLECTION, record.OID), record.Amount, null);

                    // The description is cut to 100 characters, and a null description passes
                    // through unchanged.
                    String tDesc = record.Description;
                    if (tDesc != null)
                        if (tDesc.Length > 100)
                            tDesc = tDesc.Substring(0, 100);

                    // A zero or negative ExRate becomes 1 on the caller's record.
                    if (record.ExRate <= 0)
                        record.ExRate = 1;

                    // The statement has 18 columns and 18 placeholders, with CreditCardPlan placed
                    // between ProjectCode and Amount. The parameter calls below must keep that
                    // position.
                    xSql = "insert into ECollection(OID, RDate, ActivityID, IsSend, CType, CurrAcc, Descp, ReceiptNo, SpecCode, ProjectCode, CreditCardPlan, Amount, VCurrAcc, Company, Branch, Currency, ExRate, VisitID)" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?, ?, ?)";

                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(xSql))
                    {
                        cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                        cmd.AddParameter("@RDate", DbType.Date, record.RDate);
                        cmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        cmd.AddParameter("@IsSend", DbType.Boolean, false);
                        cmd.AddParameter("@CType", DbType.Int32, (Int32)record.Type);
                        cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        cmd.AddParameter("@Descp", DbType.String, tDesc, 100);
                        cmd.AddParameter("@ReceiptNo", DbType.String, record.ReceiptNumber, 30);
                        cmd.AddParameter("@SpecCode", DbType.Int32, record.SpecCode);
                        cmd.AddParameter("@ProjectCode", DbType.Int32, record.ProjectCode);
                        // CreditCardPlan is stored as given, with no range check here.
                        cmd.AddParameter("@CreditCardPlan", DbType.Int32, record.CreditCardPlan);
                        cmd.AddParameter("@Amount", DbType.Double, record.Amount);
                        cmd.AddParameter("@VCurrAcc", DbType.Int32, record.VCurrAcc.OID);
                        cmd.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                        cmd.AddParameter("@Branch", DbType.Int32, ((NSBranch)Application.Current.Properties["ABCH"]).OID);
                        cmd.AddParameter("@Currency", DbType.Int32, record.Currency);
                        cmd.AddParameter("@ExRate", DbType.Double, record.ExRate);
                        cmd.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    // Inserts one usage row per closed transaction, each with its own new Guid. An
                    // empty list inserts nothing.
                    for (int i = 0; i < record.ClosedTransactions.Count; i++)
                    {
                        xSql = "insert into ECurrAccTransactionUsage(OID, TargetOID, SourceOID, IsSend, Amount, IsLocal, Company)" +
                        "VALUES(?,?,?,?,?,?,?)";

                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(xSql))
                        {
                            cmd.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                            cmd.AddParameter("@TargetOID", DbType.String, record.ClosedTransactions[i].OID.ToString(), 100);
                            cmd.AddParameter("@SourceOID", DbType.String, record.OID.ToString(), 100);
                            cmd.AddParameter("@IsSend", DbType.Boolean, false);
                            cmd.AddParameter("@Amount", DbType.Double, record.ClosedTransactions[i].ClosedAmount);
                            cmd.AddParameter("@IsLocal", DbType.Boolean, true);
                            cmd.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                    }
                    // Commit runs only after the collection and all usage rows are written.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Stores a check collection, following the same steps as the other saves. The check adds
        /// its instrument details: serial number, due date, payment place, account number, IBAN,
        /// debtor, bank name, bank branch and IsEnd.
        /// </summary>
        public void SaveCheckCollection(NSCollection record, NSCurrAcc currAcc)
        {
            using (IDbTransaction transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();
                try
                {
                    record.RDate = DateTime.Now;
                    if (!Convert.ToBoolean(Application.Current.Properties["OFV"]))
                        StartVisit(record.VCurrAcc);

                    String xSql = "";

                    // An edit deletes the old row and its unsent usage rows, then re-inserts under
                    // the same OID.
                    if (!record.IsNew)
                    {
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECollection where OID = ?"))
                        {
                            cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccTransactionUsage where SourceOID = ? and IsSend = 0"))
                        {
                            cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                        AddSystemLog(enumLogType.Update, ODataService.enumMNo.Check , currAcc.OID, string.Format(AppLocalization.LOG_RECORDUPDATED, AppLocalization.BTN_CHECKCOLLECTION, record.OID), record.Amount, record.OldAmount);
                    }
                    else
                        AddSystemLog(enumLogType.Insert, ODataService.enumMNo.Check , currAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.BTN_CHECKCOLLECTION, record.OID), record.Amount, null);
                   
                    // The description is cut to 100 characters, and a null description is kept as
                    // null.
                    String tDesc = record.Description;
                    if (tDesc != null)
                        if (tDesc.Length > 100)
                            tDesc = tDesc.Substring(0, 100);

                    // A zero or negative ExRate becomes 1 on the caller's record.
                    if (record.ExRate <= 0)
                        record.ExRate = 1;

                    // The statement has 26 columns and 26 placeholders, and the parameter calls
                    // follow the column order. Any added column needs a matching placeholder and
                    // call in the same position.
                    xSql = "insert into ECollection(OID, RDate, ActivityID, IsSend, CType, CurrAcc, Descp, SerialNo, ReceiptNo, SpecCode, ProjectCode, DueDate, PaymentPlace, AccountNo, IBAN, Debtor, BankName, BankBranch, Amount, IsEnd, VCurrAcc, Company, Branch, Currency, ExRate, VisitID)" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?,?, ?,?, ?,?)";

                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(xSql))
                    {
                        cmd.AddParameter("@OID", DbType.String, record.OID, 100);
                        cmd.AddParameter("@RDate", DbType.Date, record.RDate);
                        cmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                        cmd.AddParameter("@IsSend", DbType.Boolean, false);
                        cmd.AddParameter("@CType", DbType.Int32, (Int32)record.Type);
                        cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc.OID);
                        cmd.AddParameter("@Descp", DbType.String, tDesc, 100);
                        // The check text fields use different sizes. SerialNo and IBAN are 60,
                        // ReceiptNo is 30, and the remaining text fields are 100. Values are not
                        // truncated here, unlike the description.
                        cmd.AddParameter("@SerialNo", DbType.String, record.SerialNo, 60);
                        cmd.AddParameter("@ReceiptNo", DbType.String, record.ReceiptNumber, 30);
                        cmd.AddParameter("@SpecCode", DbType.Int32, record.SpecCode);
                        cmd.AddParameter("@ProjectCode", DbType.Int32, record.ProjectCode);
                        // DueDate is bound as a date.
                        cmd.AddParameter("@DueDate", DbType.Date, record.DueDate);
                        cmd.AddParameter("@PaymentPlace", DbType.String, record.PaymentPlace, 100);
                        cmd.AddParameter("@AccountNo", DbType.String, record.AccountNo, 100);
                        // The IBAN column is filled from record.IBANNo.
                        cmd.AddParameter("@IBAN", DbType.String, record.IBANNo, 60);
                        cmd.AddParameter("@Debtor", DbType.String, record.Debtor, 100);
                        cmd.AddParameter("@BankName", DbType.String, record.BankName, 100);
                        // BankBranch here comes from the record. When it is empty and the row's
                        // CType is 0, SetVisitPrinted may later fill it with a document number.
                        cmd.AddParameter("@BankBranch", DbType.String, record.BankBranch, 100);
                        cmd.AddParameter("@Amount", DbType.Double, record.Amount);
                        // IsEnd is stored as the record's boolean flag.
                        cmd.AddParameter("@IsEnd", DbType.Boolean, record.IsEnd);
                        cmd.AddParameter("@VCurrAcc", DbType.Int32, record.VCurrAcc.OID);
                        cmd.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                        cmd.AddParameter("@Branch", DbType.Int32, ((NSBranch)Application.Current.Properties["ABCH"]).OID);
                        cmd.AddParameter("@Currency", DbType.Int32, record.Currency);
                        cmd.AddParameter("@ExRate", DbType.Double, record.ExRate);
                        cmd.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    // Inserts one usage row per closed transaction, linked back through SourceOID
                    // so a later edit can delete the unsent ones.
                    for (int i = 0; i < record.ClosedTransactions.Count; i++)
                    {
                        xSql = "insert into ECurrAccTransactionUsage(OID, TargetOID, SourceOID, IsSend, Amount, IsLocal, Company)" +
                        "VALUES(?,?,?,?,?,?,?)";

                        using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(xSql))
                        {
                            cmd.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                            cmd.AddParameter("@TargetOID", DbType.String, record.ClosedTransactions[i].OID.ToString(), 100);
                            cmd.AddParameter("@SourceOID", DbType.String, record.OID.ToString(), 100);
                            cmd.AddParameter("@IsSend", DbType.Boolean, false);
                            cmd.AddParameter("@Amount", DbType.Double, record.ClosedTransactions[i].ClosedAmount);
                            cmd.AddParameter("@IsLocal", DbType.Boolean, true);
                            cmd.AddParameter("@Company", DbType.Int32, ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                    }
                    // Commit runs only after all rows are written. Any earlier exception rolls
                    // back to the state before the call.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.RollBack();
                    throw new Exception(ex.Message);
                }
            }
        }
    }
}

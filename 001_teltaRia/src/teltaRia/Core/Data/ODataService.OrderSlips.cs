/*
 * Saves sales-order slips to the local database, and also deletes and cancels them, with
 * SavingOrderSlip as the shared core. A save replaces the slip: every row keyed to the slip's OID
 * is first deleted from the header, line, line-discount, discount-template and VAT-group tables.
 * The slip's current state is then inserted again, so saving the same slip twice does not
 * duplicate rows. SaveOrderSlip wraps that core in its own database transaction, while
 * SaveOrderSlipWithTransaction calls it directly. Each insert reads the company and branch IDs
 * from the shared Application.Current.Properties entries ACMP and ABCH, and each operation writes
 * a system log entry.
 */
using System;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using teltaRia.Resx;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Writes the whole slip in a fixed order: optional visit start, removal of old rows, log
        /// entry, header insert, then lines with their discount lines, then discount templates,
        /// then VAT groups. It opens no transaction of its own, so its statements are grouped only
        /// by a transaction the caller already has open.
        /// </summary>
        public void SavingOrderSlip(NSProductSlip slip)
        {
            // A visit is started only for slips that are not hot-sale loading requests, and only
            // while the OFV property converts to false. The OFV key must exist in
            // Application.Current.Properties, because the dictionary indexer throws when the key
            // is absent.
            if (slip.Type != enumSlipType.HotSaleLoadingRequest && !Convert.ToBoolean(Application.Current.Properties["OFV"]))
            {
                // With a dispatch account set, the visit goes to that account and is skipped
                // entirely when parameter P2390 is true; without a dispatch account, the visit is
                // started for the ordering account CurrAcc.
                if (slip.DispatchCurrAcc != null)
                {
                    if (!ParamHelper.GetBoolParameterValue("P2390"))
                        StartVisit(slip.DispatchCurrAcc);
                }
                else
                    StartVisit(slip.CurrAcc);
            }

            string query;

            // Deleting first keeps repeated saves of one OID consistent: a line removed while
            // editing loses its row here, and the inserts below recreate only what the slip now
            // holds. DeleteOrderSlip runs the same five deletes.
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlip where OID = ?"))
            {
                cmd.AddParameter("@OID", DbType.String, slip.OID, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipTransaction where Slip = ?"))
            {
                cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipTransactionDiscountLine where Slip = ?"))
            {
                cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipDiscountTemplate where Slip = ?"))
            {
                cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipVATGroup where Slip = ?"))
            {
                cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }

            // The log entry is chosen by slip type before newness. A hot-sale loading request is
            // always logged as an update with account -1 and zero totals, even when new. Other
            // slips log an update with the new and old grand totals when edited, or an insert with
            // the grand total when new. These branches read slip.CurrAcc.OID, so any other slip
            // type must have CurrAcc set.
            if (slip.Type == enumSlipType.HotSaleLoadingRequest)
                AddSystemLog(enumLogType.Update, enumMNo.HotSaleLoadingRequest, -1, string.Format(AppLocalization.LOG_RECORDUPDATED, AppLocalization.LBL_HOTSALELOADINGREQUEST, slip.OID), 0, 0);
            else if (!slip.IsNew)
                AddSystemLog(enumLogType.Update, enumMNo.OrderSlip, slip.CurrAcc.OID, string.Format(AppLocalization.LOG_RECORDUPDATED, AppLocalization.LBL_SALESORDER, slip.OID), slip.GrandTotal, slip.OldGrandTotal);
            else
                AddSystemLog(enumLogType.Insert, enumMNo.OrderSlip, slip.CurrAcc.OID, string.Format(AppLocalization.LOG_RECORDADDED, AppLocalization.LBL_SALESORDER, slip.OID), slip.GrandTotal);
            
            // The ? placeholders are anonymous, so values bind in the order the AddParameter calls
            // run. The 37 columns, 37 placeholders and 37 parameters must stay in matching order;
            // a parameter name such as @RiskIssueMessage is only a label and lands in
            // IssueRiskMessage by position.
            query = "insert into EOrderSlip(OID, RDate, ActivityID, IsSend, CurrAcc, ShipTo, PaymentMethod, DueDate, DueDay, IsVATIncluded, SpecCode1, SpecCode2, ProjectCode, Descp1, Descp2, GrossTotal, DiscountTotal, SubDiscountTotal, NetTotal, VATTotal, GrandTotal, IsCanceled, Company, Branch, Type, SignaturePoints, Signature64, HasMaturityIssue, MaturityIssueMessage, HasRiskIssue, IssueRiskMessage, Dis1, Dis1OID, VisitID, ShipToDate, EarnedPoints,ProposalID )" +
                    "VALUES(?,?,?,?,?,?,?,?,?,?,?,?, " +
                    "?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?, " +
                    "?,?, ?, ?,?)";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
            {
                cmd.AddParameter("@OID", DbType.String, slip.OID, 100);
                cmd.AddParameter("@RDate", DbType.DateTime, slip.RDate);
                cmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid, 100);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);

                // -1 stands for no account. Given the log step above, only a hot-sale loading
                // request can reach this point with CurrAcc null.
                if (slip.CurrAcc != null)
                    cmd.AddParameter("@CurrAcc", DbType.Int32, slip.CurrAcc.OID);
                else
                    cmd.AddParameter("@CurrAcc", DbType.Int32, -1);

                // ShipTo prefers the dispatch account. Without one, a hot-sale loading request
                // stores -1 and any other slip falls back to its own CurrAcc. For example, a slip
                // for account 57 with no dispatch account stores 57 in both CurrAcc and ShipTo.
                if (slip.DispatchCurrAcc != null)
                    cmd.AddParameter("@ShipTo", DbType.Int32, slip.DispatchCurrAcc.OID);
                else if (slip.Type == enumSlipType.HotSaleLoadingRequest)
                    cmd.AddParameter("@ShipTo", DbType.Int32, -1);
                else if (slip.Type != enumSlipType.HotSaleLoadingRequest)
                    cmd.AddParameter("@ShipTo", DbType.Int32, slip.CurrAcc.OID);

                cmd.AddParameter("@PaymentMethod", DbType.Int32, (int)slip.PaymentMethod);
                cmd.AddParameter("@DueDate", DbType.DateTime, slip.DueDate);
                cmd.AddParameter("@DueDay", DbType.Int32, slip.DueDay);
                cmd.AddParameter("@IsVATIncluded", DbType.Boolean, slip.IsVATIncluded);
                cmd.AddParameter("@SpecCode1", DbType.Int32, slip.SpecCode1);
                cmd.AddParameter("@SpecCode2", DbType.Int32, slip.SpecCode2);
                cmd.AddParameter("@ProjectCode", DbType.Int32, slip.ProjectCode);

                // Descriptions are cut to their first 100 characters to match the parameter size
                // of 100. A 130-character text keeps characters 0 to 99, and null passes through
                // unchanged.
                var desc1 = slip.Desc1;
                var desc2 = slip.Desc2;

                if (desc1 != null && desc1.Length > 100)
                    desc1 = desc1.Substring(0, 100);

                if (desc2 != null && desc2.Length > 100)
                    desc2 = desc2.Substring(0, 100);

                cmd.AddParameter("@Descp1", DbType.String, desc1, 100);
                cmd.AddParameter("@Descp2", DbType.String, desc2, 100);
                cmd.AddParameter("@GrossTotal", DbType.Double, slip.GrossTotal);
                cmd.AddParameter("@DiscountTotal", DbType.Double, slip.DiscountTotal);
                cmd.AddParameter("@SubDiscountTotal", DbType.Double, slip.SubDiscountTotal);
                cmd.AddParameter("@NetTotal", DbType.Double, slip.NetTotal);
                cmd.AddParameter("@VATTotal", DbType.Double, slip.VATTotal);
                cmd.AddParameter("@GrandTotal", DbType.Double, slip.GrandTotal);
                // Every save writes IsCanceled and IsSend as false and does not list CancelReason.
                // Saving a slip again after CancelSalesOrderSlip, or after it was sent, therefore
                // stores a fresh row with both flags cleared.
                cmd.AddParameter("@IsCanceled", DbType.Boolean, false);
                // ACMP and ABCH must hold an NSCompany and an NSBranch. The as cast gives null for
                // any other value, and reading OID then throws, which stops the save after the
                // deletes above have already run.
                cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                cmd.AddParameter("@Branch", DbType.Int32, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                cmd.AddParameter("@Type", DbType.Int32, (int)slip.Type);
                cmd.AddParameter("@SignaturePoints", DbType.String, slip.SignaturePoints, 40000);
                cmd.AddParameter("@Signature64", DbType.String, slip.Signature64, 40000);
                cmd.AddParameter("@HasMaturityIssue", DbType.Boolean, slip.HasMaturityIssue);
                cmd.AddParameter("@MaturityIssueMessage", DbType.String, slip.IssueMaturityMessage, 100);
                cmd.AddParameter("@HasRiskIssue", DbType.Boolean, slip.HasRiskIssue);
                cmd.AddParameter("@RiskIssueMessage", DbType.String, slip.IssueRiskMessage, 100);
                cmd.AddParameter("@Dis1", DbType.Double, slip.Dis1);
                cmd.AddParameter("@Dis1OID", DbType.Int32, slip.Dis1OID);
                // VisitID comes from the app-wide AppVALVIVIO state, not from the slip. It is read
                // after the visit step at the top of this method.
                cmd.AddParameter("@VisitID", DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
                cmd.AddParameter("@ShipToDate", DbType.DateTime, slip.ShipToDate);
                cmd.AddParameter("@EarnedPoints", DbType.Double, slip.EarnedPoints);
                cmd.AddParameter("@ProposalID", DbType.String, slip.ProposalID, 100);
                cmd.Execute();
                cmd.ClearParamaters();
            }
 
            foreach (var tr in slip.Items)
            {
                // Only lines with a positive Quantity are stored. A line at 0 or below is dropped
                // together with its discount lines, so it does not appear in the saved slip.
                if (tr.Quantity > 0)
                {
                    // The same positional binding rule as the header applies here: 31 columns, 31
                    // placeholders and 31 parameters, all in matching order.
                    query = "insert into EOrderSlipTransaction(OID, Slip, Product, BaseQuantity, Quantity, Unit, VAT, LocalUnitPrice, UnitPrice, VATPrice, NetPrice, IsPriceModified, VATInc, IsFree, FDiscount, FGiven, FFold, Reason, DueDay, Descp, GrossTotal, DiscountTotal, SubDiscountTotal, NetTotal, VATTotal, GrandTotal, Company, Branch, OC, SetGuid,Quantity2)" +
                            "VALUES(?,?,?,?,?,?,?,?,?,?,?,?, " +
                            "?,?,?,?,?,?,?,?,?,?, " +
                            "?,?,?,?,?,?,?, ?,?)";

                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
                    {
                        // The line keeps its own Oid across saves, and the discount-line rows
                        // below point to it through ItemTr.
                        cmd.AddParameter("OID", DbType.String, tr.Oid, 100);
                        cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                        cmd.AddParameter("@Product", DbType.Int32, tr.Product);
                        cmd.AddParameter("@BaseQuantity", DbType.Double, tr.BaseQuantity);
                        cmd.AddParameter("@Quantity", DbType.Double, tr.Quantity);
                        cmd.AddParameter("@Unit", DbType.Int32, tr.Unit.OID);
                        cmd.AddParameter("@VAT", DbType.Double, tr.VAT);
                        cmd.AddParameter("@LocalUnitPrice", DbType.Double, tr.LocalUnitPrice);
                        cmd.AddParameter("@UnitPrice", DbType.Double, tr.UnitPrice);
                        cmd.AddParameter("@VATPrice", DbType.Double, tr.VATPrice);
                        // NetPrice is always stored as 0, and Reason (below) as -1, whatever the
                        // line holds.
                        cmd.AddParameter("@NetPrice", DbType.Double, 0);
                        cmd.AddParameter("@IsPriceModified", DbType.Boolean, tr.IsPriceModified);
                        cmd.AddParameter("@VATInc", DbType.Boolean, tr.IsVATIncluded);
                        cmd.AddParameter("@IsFree", DbType.Boolean, tr.IsFree);
                        cmd.AddParameter("@FDiscount", DbType.Int32, tr.FDiscount);
                        cmd.AddParameter("@FGiven", DbType.Int32, tr.FGiven);
                        cmd.AddParameter("@FFold", DbType.Double, tr.FFold);
                        cmd.AddParameter("@Reason", DbType.Int32, -1);
                        cmd.AddParameter("@DueDay", DbType.Int32, tr.DueDay);
                        cmd.AddParameter("@Descp", DbType.String, tr.Description, 100);
                        cmd.AddParameter("@GrossTotal", DbType.Double, tr.GrossTotal);
                        cmd.AddParameter("@DiscountTotal", DbType.Double, tr.DiscountTotal);
                        cmd.AddParameter("@SubDiscountTotal", DbType.Double, tr.SubDiscountTotal);
                        cmd.AddParameter("@NetTotal", DbType.Double, tr.NetTotal);
                        cmd.AddParameter("@VATTotal", DbType.Double, tr.VATTotal);
                        cmd.AddParameter("@GrandTotal", DbType.Double, tr.GrandTotal);
                        cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        cmd.AddParameter("@Branch", DbType.Int32, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                        cmd.AddParameter("@OC", DbType.Int32, tr.OptionalCampaign);
                        // A null SetGuid is stored as a database null rather than as text.
                        if (tr.SetGuid != null)
                            cmd.AddParameter("@SetGuid", DbType.String, tr.SetGuid.ToString(), 100);
                        else
                            cmd.AddParameter("@SetGuid", DbType.String, null, 100);
                        cmd.AddParameter("@Quantity2", DbType.Double, tr.Quantity2);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }
                    
                    // Each discount line links to both the line Oid and the slip OID. The slip
                    // link is what lets the delete step remove these rows by slip alone.
                    foreach (var dls in tr.DiscountLines)
                    {
                        query = "insert into EOrderSlipTransactionDiscountLine(OID, ItemTr, Slip, DiscountType, Priority, Rate, Total, IsModified, Discount, Given, GivenLimit, Limit1, Limit2, Company, Branch)" +
                                "VALUES(?,?,?,?,?,?,?,?,?,?, " +
                                " ?,?,?,?,?)";

                        using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
                        {
                            // Discount-line, discount-template and VAT-group rows get a fresh Guid
                            // each time they are inserted, so their OIDs change every time the
                            // slip is saved again.
                            cmd.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString());
                            cmd.AddParameter("@ItemTr", DbType.String, tr.Oid, 100);
                            cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                            cmd.AddParameter("@DiscountType", DbType.Int32, dls.DiscountType);
                            cmd.AddParameter("@Priority", DbType.Int32, dls.Priority);
                            cmd.AddParameter("@Rate", DbType.Double, dls.Rate);
                            cmd.AddParameter("@Total", DbType.Double, dls.Total);
                            cmd.AddParameter("@IsModified", DbType.Boolean, dls.IsModified);
                            cmd.AddParameter("@Discount", DbType.Int32, dls.Discount);
                            cmd.AddParameter("@Given", DbType.Int32, dls.Given);
                            cmd.AddParameter("@GivenLimit", DbType.Int32, dls.GivenLimit);
                            cmd.AddParameter("@Limit1", DbType.Double, dls.Limit1);
                            cmd.AddParameter("@Limit2", DbType.Double, dls.Limit2);
                            cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                            cmd.AddParameter("@Branch", DbType.Int32, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                            cmd.Execute();
                            cmd.ClearParamaters();
                        }
                    }
                }
            }

            // Discount templates belong to the whole slip and are stored regardless of which lines
            // passed the quantity filter.
            foreach (var item in slip.DiscountTemplates)
            {
                query = "insert into EOrderSlipDiscountTemplate(OID, Slip, Name, CriteriaString, Discount, ObjectRecordType, Given, Fold, IsApplied, IsDeferred, Company, Branch)" +
                        "VALUES(?,?,?,?,?,?,?,?,?,?, " +
                        "?,?)";

                using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
                {
                    cmd.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                    cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                    cmd.AddParameter("@Name", DbType.String, item.Name, 100);
                    cmd.AddParameter("@CriteriaString", DbType.String, item.CriteriaString, 255);
                    // A null Discount or Given is stored as the sentinel -1. @IsDeffered further
                    // down is only a label; its value lands in IsDeferred by position.
                    cmd.AddParameter("@Discount", DbType.Int32, item.Discount == null ? -1 : item.Discount);
                    cmd.AddParameter("@ObjectRecordType", DbType.Int32, item.DiscountRecordType);
                    cmd.AddParameter("@Given", DbType.Int32, item.Given == null ? -1 : item.Given);
                    cmd.AddParameter("@Fold", DbType.Double, item.Fold);
                    cmd.AddParameter("@IsApplied", DbType.Boolean, item.IsApplied);
                    cmd.AddParameter("@IsDeffered", DbType.Boolean, item.IsDeferred);
                    cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    cmd.AddParameter("@Branch", DbType.Int32, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                    cmd.Execute();
                    cmd.ClearParamaters();
                }
            }

            foreach (var vatgroup in slip.VATGroupList)
            {
                query = "insert into EOrderSlipVATGroup(OID, Slip, Rate, VATBase, Amount, Total, Company, Branch)" +
                        "VALUES(?,?,?,?,?,?,?,?)";

                using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
                {
                    cmd.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                    cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                    cmd.AddParameter("@Rate", DbType.Double, vatgroup.Rate);
                    cmd.AddParameter("@VATBase", DbType.Double, vatgroup.VATBase);
                    cmd.AddParameter("@Amount", DbType.Double, vatgroup.Amount);
                    // Total is derived rather than read from the group: a base of 100 with an
                    // amount of 18 stores 118.
                    cmd.AddParameter("@Total", DbType.Double, vatgroup.VATBase + vatgroup.Amount);
                    cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    cmd.AddParameter("@Branch", DbType.Int32, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                    cmd.Execute();
                    cmd.ClearParamaters();
                }
            }
        }

        /// <summary>
        /// Runs the shared save inside a transaction: begin, save, then commit, or roll back on any
        /// exception. The rethrow keeps only the message, so callers receive a plain Exception
        /// without the original exception type or stack trace.
        /// </summary>
        public void SaveOrderSlip(NSProductSlip slip)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();
                try
                {
                    SavingOrderSlip(slip);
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
        /// Calls the shared save with no transaction of its own. Its writes are grouped only by
        /// whatever transaction the caller has open.
        /// </summary>
        public void SaveOrderSlipWithTransaction(NSProductSlip slip)
        {
            SavingOrderSlip(slip);
        }
        /// <summary>
        /// Removes a slip with the same five deletes SavingOrderSlip uses, then logs a delete with
        /// the grand total, all inside one transaction. slip.CurrAcc must be set, because the log
        /// step reads its OID.
        /// </summary>
        public void DeleteOrderSlip(NSProductSlip slip)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();

                try
                {
                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlip where OID = ?"))
                    {
                        cmd.AddParameter("@OID", DbType.String, slip.OID, 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipTransaction where Slip = ?"))
                    {
                        cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipTransactionDiscountLine where Slip = ?"))
                    {
                        cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipDiscountTemplate where Slip = ?"))
                    {
                        cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EOrderSlipVATGroup where Slip = ?"))
                    {
                        cmd.AddParameter("@Slip", DbType.String, slip.OID, 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    AddSystemLog(enumLogType.Delete, enumMNo.OrderSlip, slip.CurrAcc.OID, string.Format(AppLocalization.LOG_RECORDDELETED, AppLocalization.LBL_SALESORDER, slip.OID), slip.GrandTotal);

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failure here is rethrown as a plain Exception carrying only the message,
                    // and Commit is not reached.
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Marks a slip as cancelled instead of deleting it. The header row stays, IsCanceled
        /// becomes 1 and CancelReason takes the given code, while line, discount and VAT rows are
        /// left as they are. The log entry uses the delete log type with the cancelled-record
        /// message, and slip.CurrAcc must be set for it.
        /// </summary>
        public void CancelSalesOrderSlip(NSProductSlip slip, int cancelReason)
        {
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();

                try
                {
                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("update EOrderSlip set IsCanceled = 1, CancelReason = ? where OID = ?"))
                    {
                        cmd.AddParameter("@CancelReason", DbType.Int32, cancelReason);
                        cmd.AddParameter("@OID", DbType.String, slip.OID, 100);
                        cmd.Execute();
                        cmd.ClearParamaters();
                    }

                    AddSystemLog(enumLogType.Delete, enumMNo.OrderSlip, slip.CurrAcc.OID, string.Format(AppLocalization.LOG_RECORDCANCELED, AppLocalization.LBL_SALESORDER, slip.OID), slip.GrandTotal);

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // As in DeleteOrderSlip, errors reach the caller as a plain Exception that
                    // carries only the original message.
                    throw new Exception(ex.Message);
                }
            }
        }
    }
}

/*
 * Saves, deletes, cancels and marks as printed the sales slips kept in the local database. Each
 * operation runs inside one transaction; on any exception it is rolled back and rethrown as a new
 * Exception carrying only the message. SaveProductSlip rewrites a slip in full: for a slip that is
 * not new, it first deletes the header row and every child row keyed by the slip's OID, then
 * inserts the header, the items with their discount lines, the discount templates and the VAT
 * groups. Every method derives the same module number and localized label from the slip type, and
 * calls AddSystemLog only when the slip has a CurrAcc. Company and branch come from the
 * application properties ACMP and ABCH, which must hold NSCompany and NSBranch objects before any
 * insert runs.
 */
using System;
using System.Linq;
using System.Net.Http;
using teltaRia.Core.Objects;
using Newtonsoft.Json;

namespace teltaRia.Core.Data
{
  public partial class ODataService
  {
    /// <summary>
    /// Writes the whole slip graph in one transaction, so readers never see a header without its
    /// items, and a failed re-save leaves the previous rows in place after the rollback.
    /// </summary>
    public void SaveProductSlip(NSProductSlip slip)
    {
      using (var t = AppVALVIVIO.dbService.database.CreateTransaction())
      {
        t.Begin();
        try
        {
          // Decides which account gets a visit before anything is written. If the PNDSP property
          // is non-null, only CurrAcc is used. Otherwise a visit is started unless OFV converts to
          // true, and DispatchCurrAcc is preferred over CurrAcc. Convert.ToBoolean(null) yields
          // false, so an OFV entry holding null still starts a visit. Reading a key that is absent
          // from Properties throws, and the catch below rolls back.
          if (Xamarin.Forms.Application.Current.Properties["PNDSP"] != null)
          {
            if (slip.CurrAcc != null)
              StartVisit(slip.CurrAcc);
          }
          else if (!Convert.ToBoolean(Xamarin.Forms.Application.Current.Properties["OFV"]))
          {
            if (slip.DispatchCurrAcc != null)
              StartVisit(slip.DispatchCurrAcc);
            else if (slip.CurrAcc != null)
              StartVisit(slip.CurrAcc);
          }

          // Defaults to Invoice with the sales invoice label. Only the two return types switch to
          // Return, each with its own label, so every other slip type is logged as an invoice. The
          // other three methods repeat this mapping.
          ODataService.enumMNo mno = ODataService.enumMNo.Invoice;
          string loc = teltaRia.Resx.AppLocalization.LBL_SALESINVOICE;
          if (slip.Type == enumSlipType.SalesReturnInvoice)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNINVOICE;
          }
          else if (slip.Type == enumSlipType.SalesReturnDispatch)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNWAYBILL;
          }

          // An existing slip is replaced, not updated. The header is removed by OID and the four
          // child tables by their Slip column, so the inserts below do not leave duplicates. Child
          // rows carry new GUIDs on every save, so they cannot be matched up and must all be
          // dropped.
          if (!slip.IsNew)
          {
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlip where OID = ?"))
            {
              cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID);
              cmd.Execute();
              cmd.ClearParamaters();
            }
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipTransaction where Slip = ?"))
            {
              cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID);
              cmd.Execute();
              cmd.ClearParamaters();
            }
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipTransactionDiscountLine where Slip = ?"))
            {
              cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID);
              cmd.Execute();
              cmd.ClearParamaters();
            }
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipDiscountTemplate where Slip = ?"))
            {
              cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID);
              cmd.Execute();
              cmd.ClearParamaters();
            }
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipVATGroup where Slip = ?"))
            {
              cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID);
              cmd.Execute();
              cmd.ClearParamaters();
            }

            // Update entries pass both GrandTotal and OldGrandTotal. Insert entries pass only the
            // new total. With no CurrAcc, nothing is logged.
            if (slip.CurrAcc != null)
              AddSystemLog(enumLogType.Update, mno, slip.CurrAcc.OID, string.Format(teltaRia.Resx.AppLocalization.LOG_RECORDUPDATED, loc, slip.OID), slip.GrandTotal, slip.OldGrandTotal);
          }
          else
          {
            if (slip.CurrAcc != null)
              AddSystemLog(enumLogType.Insert, mno, slip.CurrAcc.OID, string.Format(teltaRia.Resx.AppLocalization.LOG_RECORDADDED, loc, slip.OID), slip.GrandTotal);
          }

          // The column list has 36 entries and the VALUES clause has 36 placeholders. The ?
          // placeholders are filled in the order AddParameter is called, so a column added here
          // needs its parameter at the same position below.
          string sql = "insert into EProductSlip("
              + "OID, RDate, ActivityID, IsSend, CurrAcc, ShipTo, PaymentMethod, DueDate, DueDay, IsVATIncluded, "
              + "SpecCode1, SpecCode2, ProjectCode, Descp1, Descp2, "
              + "GrossTotal, DiscountTotal, SubDiscountTotal, NetTotal, VATTotal, GrandTotal, IsCanceled, "
              + "Company, Branch, Type, "
              + "SignaturePoints, Signature64, "
              + "HasMaturityIssue, MaturityIssueMessage, HasRiskIssue, IssueRiskMessage, Dis1, Dis1OID, VisitID, ShipToDate, EarnedPoints)"
              + "VALUES("
              + "?,?,?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?, ?,?, ?,?)";
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
          {
            cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.AddParameter("@RDate", mobileNSCoreLib.Db.DbType.Date, slip.RDate);
            // Every saved slip is stamped with the current ActivityGuid and VisitID, so a re-save
            // moves the slip to the activity and visit in effect at that moment.
            cmd.AddParameter("@ActivityID", mobileNSCoreLib.Db.DbType.String, AppVALVIVIO.ActivityGuid, 100);
            // Each save, including a re-save of a slip already sent, stores IsSend as false. The
            // header is also always stored as not canceled.
            cmd.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.Boolean, false);

            // -1 stands for "no account". ShipTo falls back in order: DispatchCurrAcc, then
            // CurrAcc, then -1. For example, with no dispatch account and CurrAcc 42, ShipTo is
            // 42. With neither account, both columns are -1.
            if (slip.CurrAcc == null)
              cmd.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.Int32, -1);
            else
              cmd.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.Int32, slip.CurrAcc.OID);
            if (slip.DispatchCurrAcc == null)
              if (slip.CurrAcc == null)
                cmd.AddParameter("@ShipTo", mobileNSCoreLib.Db.DbType.Int32, -1);
              else
                cmd.AddParameter("@ShipTo", mobileNSCoreLib.Db.DbType.Int32, slip.CurrAcc.OID);
            else
              cmd.AddParameter("@ShipTo", mobileNSCoreLib.Db.DbType.Int32, slip.DispatchCurrAcc.OID);
            cmd.AddParameter("@PaymentMethod", mobileNSCoreLib.Db.DbType.Int32, (int)slip.PaymentMethod);
            cmd.AddParameter("@DueDate", mobileNSCoreLib.Db.DbType.Date, slip.DueDate);
            cmd.AddParameter("@DueDay", mobileNSCoreLib.Db.DbType.Int32, slip.DueDay);
            cmd.AddParameter("@IsVATIncluded", mobileNSCoreLib.Db.DbType.Boolean, slip.IsVATIncluded);
            cmd.AddParameter("@SpecCode1", mobileNSCoreLib.Db.DbType.Int32, slip.SpecCode1);
            cmd.AddParameter("@SpecCode2", mobileNSCoreLib.Db.DbType.Int32, slip.SpecCode2);
            cmd.AddParameter("@ProjectCode", mobileNSCoreLib.Db.DbType.Int32, slip.ProjectCode);
            // Both descriptions are cut to their first 100 characters to match the declared
            // parameter size. A 130-character Desc1 is stored as its first 100 characters, and a
            // null description passes through as null.
            string desc1 = slip.Desc1;
            string desc2 = slip.Desc2;
            if (desc1 != null && desc1.Length > 100)
              desc1 = desc1.Substring(0, 100);
            if (desc2 != null && desc2.Length > 100)
              desc2 = desc2.Substring(0, 100);
            cmd.AddParameter("@Descp1", mobileNSCoreLib.Db.DbType.String, desc1, 100);
            cmd.AddParameter("@Descp2", mobileNSCoreLib.Db.DbType.String, desc2, 100);
            cmd.AddParameter("@GrossTotal", mobileNSCoreLib.Db.DbType.Double, slip.GrossTotal);
            cmd.AddParameter("@DiscountTotal", mobileNSCoreLib.Db.DbType.Double, slip.DiscountTotal);
            cmd.AddParameter("@SubDiscountTotal", mobileNSCoreLib.Db.DbType.Double, slip.SubDiscountTotal);
            cmd.AddParameter("@NetTotal", mobileNSCoreLib.Db.DbType.Double, slip.NetTotal);
            cmd.AddParameter("@VATTotal", mobileNSCoreLib.Db.DbType.Double, slip.VATTotal);
            cmd.AddParameter("@GrandTotal", mobileNSCoreLib.Db.DbType.Double, slip.GrandTotal);
            cmd.AddParameter("@IsCanceled", mobileNSCoreLib.Db.DbType.Boolean, false);
            // The `as` cast yields null if ACMP holds another type, and reading OID then throws.
            // That throw rolls the whole save back. The same holds for ABCH and for every later
            // Company and Branch parameter.
            cmd.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
            cmd.AddParameter("@Branch", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID);
            cmd.AddParameter("@Type", mobileNSCoreLib.Db.DbType.Int32, (int)slip.Type);
            // The signature data is passed with a size of 40000, far larger than the other text
            // columns.
            cmd.AddParameter("@SignaturePoints", mobileNSCoreLib.Db.DbType.String, slip.SignaturePoints, 40000);
            cmd.AddParameter("@Signature64", mobileNSCoreLib.Db.DbType.String, slip.Signature64, 40000);
            cmd.AddParameter("@HasMaturityIssue", mobileNSCoreLib.Db.DbType.Boolean, slip.HasMaturityIssue);
            cmd.AddParameter("@MaturityIssueMessage", mobileNSCoreLib.Db.DbType.String, slip.IssueMaturityMessage, 100);
            cmd.AddParameter("@HasRiskIssue", mobileNSCoreLib.Db.DbType.Boolean, slip.HasRiskIssue);
            cmd.AddParameter("@RiskIssueMessage", mobileNSCoreLib.Db.DbType.String, slip.IssueRiskMessage, 100);
            cmd.AddParameter("@Dis1", mobileNSCoreLib.Db.DbType.Double, slip.Dis1);
            cmd.AddParameter("@Dis1OID", mobileNSCoreLib.Db.DbType.Int32, slip.Dis1OID);
            cmd.AddParameter("@VisitID", mobileNSCoreLib.Db.DbType.String, AppVALVIVIO.VisitID.ToString(), 100);
            cmd.AddParameter("@ShipToDate", mobileNSCoreLib.Db.DbType.Date, slip.ShipToDate);
            cmd.AddParameter("@EarnedPoints", mobileNSCoreLib.Db.DbType.Double, slip.EarnedPoints);

            cmd.Execute();
            cmd.ClearParamaters();
          }
          // Items are written in list order. Each item keeps its own Oid, which its discount lines
          // reference through ItemTr. An empty Items list saves a header with no transactions.
          foreach (var item in slip.Items)
          {
            // The item insert has 33 columns and 33 placeholders, bound in the same positional
            // order as the header.
            sql = "insert into EProductSlipTransaction("
                  + "OID, Slip, Product, BaseQuantity, Quantity, Unit, VAT, LocalUnitPrice, UnitPrice, VATPrice, NetPrice, "
                  + "IsPriceModified, VATInc, IsFree, FDiscount, FGiven, FFold, Reason, DueDay, Descp, "
                  + "GrossTotal, DiscountTotal, SubDiscountTotal, NetTotal, VATTotal, GrandTotal, Company, Branch, OC, SetGuid, SerialNo, DispatchItem, Qty2)"
                  + "VALUES("
                  + "?,?,?,?,?,?,?,?,?,?,?,"
                  + "?,?,?,?,?,?,?,?,?,?,"
                  + "?,?,?,?,?,?,?,?,?,?,?,?)";

            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
              cmd.AddParameter("OID", mobileNSCoreLib.Db.DbType.String, item.Oid, 100);
              cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
              cmd.AddParameter("@Product", mobileNSCoreLib.Db.DbType.Int32, item.Product);
              cmd.AddParameter("@BaseQuantity", mobileNSCoreLib.Db.DbType.Double, item.BaseQuantity);
              cmd.AddParameter("@Quantity", mobileNSCoreLib.Db.DbType.Double, item.Quantity);
              // Unit is dereferenced without a null check, so every item needs a Unit. A missing
              // one aborts and rolls back the save.
              cmd.AddParameter("@Unit", mobileNSCoreLib.Db.DbType.Int32, item.Unit.OID);
              cmd.AddParameter("@VAT", mobileNSCoreLib.Db.DbType.Double, item.VAT);
              cmd.AddParameter("@LocalUnitPrice", mobileNSCoreLib.Db.DbType.Double, item.LocalUnitPrice);
              cmd.AddParameter("@UnitPrice", mobileNSCoreLib.Db.DbType.Double, item.UnitPrice);
              cmd.AddParameter("@VATPrice", mobileNSCoreLib.Db.DbType.Double, item.VATPrice);
              // NetPrice is always stored as 0 whatever the item holds.
              cmd.AddParameter("@NetPrice", mobileNSCoreLib.Db.DbType.Double, 0);
              cmd.AddParameter("@IsPriceModified", mobileNSCoreLib.Db.DbType.Boolean, item.IsPriceModified);
              cmd.AddParameter("@VATInc", mobileNSCoreLib.Db.DbType.Boolean, item.IsVATIncluded);
              cmd.AddParameter("@IsFree", mobileNSCoreLib.Db.DbType.Boolean, item.IsFree);
              cmd.AddParameter("@FDiscount", mobileNSCoreLib.Db.DbType.Int32, item.FDiscount);
              cmd.AddParameter("@FGiven", mobileNSCoreLib.Db.DbType.Int32, item.FGiven);
              cmd.AddParameter("@FFold", mobileNSCoreLib.Db.DbType.Double, item.FFold);
              // A missing Reason is stored as a database null rather than the -1 sentinel used for
              // accounts.
              cmd.AddParameter("@Reason", mobileNSCoreLib.Db.DbType.Int32, item.Reason == null ? (int?)null : item.Reason.OID);
              cmd.AddParameter("@DueDay", mobileNSCoreLib.Db.DbType.Int32, item.DueDay);
              cmd.AddParameter("@Descp", mobileNSCoreLib.Db.DbType.String, item.Description, 100);
              cmd.AddParameter("@GrossTotal", mobileNSCoreLib.Db.DbType.Double, item.GrossTotal);
              cmd.AddParameter("@DiscountTotal", mobileNSCoreLib.Db.DbType.Double, item.DiscountTotal);
              cmd.AddParameter("@SubDiscountTotal", mobileNSCoreLib.Db.DbType.Double, item.SubDiscountTotal);
              cmd.AddParameter("@NetTotal", mobileNSCoreLib.Db.DbType.Double, item.NetTotal);
              cmd.AddParameter("@VATTotal", mobileNSCoreLib.Db.DbType.Double, item.VATTotal);
              cmd.AddParameter("@GrandTotal", mobileNSCoreLib.Db.DbType.Double, item.GrandTotal);
              cmd.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
              cmd.AddParameter("@Branch", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID);
              cmd.AddParameter("@OC", mobileNSCoreLib.Db.DbType.Int32, item.OptionalCampaign);
              // SetGuid is nullable. A value is stored in its string form, and its absence is
              // stored as null.
              if (item.SetGuid.HasValue)
                cmd.AddParameter("@SetGuid", mobileNSCoreLib.Db.DbType.String, item.SetGuid.ToString(), 100);
              else
                cmd.AddParameter("@SetGuid", mobileNSCoreLib.Db.DbType.String, null, 100);
              cmd.AddParameter("@SerialNo", mobileNSCoreLib.Db.DbType.String, item.SerialNo, 100);
              cmd.AddParameter("@DispatchItem", mobileNSCoreLib.Db.DbType.String, item.DispatchItem, 100);
              cmd.AddParameter("@Qty2", mobileNSCoreLib.Db.DbType.Double, item.Quantity2);
              cmd.Execute();
              cmd.ClearParamaters();
            }
            // Discount lines are nested under their item. Each one gets a new GUID, and ItemTr
            // links it to the item while Slip lets the slip-level delete remove it.
            foreach (var subItem in item.DiscountLines)
            {
              sql = "insert into EProductSlipTransactionDiscountLine(OID, ItemTr, Slip, DiscountType, Priority, Rate, Total, IsModified, "
                    + "Discount, Given, GivenLimit, Limit1, Limit2, Company, Branch)"
                    + "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
              using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
              {
                cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, Guid.NewGuid().ToString());
                cmd.AddParameter("@ItemTr", mobileNSCoreLib.Db.DbType.String, item.Oid, 100);
                cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
                cmd.AddParameter("@DiscountType", mobileNSCoreLib.Db.DbType.Int32, subItem.DiscountType);
                cmd.AddParameter("@Priority", mobileNSCoreLib.Db.DbType.Int32, subItem.Priority);
                cmd.AddParameter("@Rate", mobileNSCoreLib.Db.DbType.Double, subItem.Rate);
                cmd.AddParameter("@Total", mobileNSCoreLib.Db.DbType.Double, subItem.Total);
                cmd.AddParameter("@IsModified", mobileNSCoreLib.Db.DbType.Boolean, subItem.IsModified);
                cmd.AddParameter("@Discount", mobileNSCoreLib.Db.DbType.Int32, subItem.Discount);
                cmd.AddParameter("@Given", mobileNSCoreLib.Db.DbType.Int32, subItem.Given);
                cmd.AddParameter("@GivenLimit", mobileNSCoreLib.Db.DbType.Int32, subItem.GivenLimit);
                cmd.AddParameter("@Limit1", mobileNSCoreLib.Db.DbType.Double, subItem.Limit1);
                cmd.AddParameter("@Limit2", mobileNSCoreLib.Db.DbType.Double, subItem.Limit2);
                cmd.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                cmd.AddParameter("@Branch", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID);
                cmd.Execute();
                cmd.ClearParamaters();
              }
            }
          }
          // Discount templates belong to the slip as a whole rather than to an item, and get new
          // GUIDs on every save.
          foreach (var item in slip.DiscountTemplates)
          {
            sql = "insert into EProductSlipDiscountTemplate(OID, Slip, Name, CriteriaString, Discount, ObjectRecordType, "
                + "Given, Fold, IsApplied, IsDeferred, Company, Branch)"
                + "VALUES(?,?,?,?,?,?,?,?,?,?,?,?)";
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
              cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, Guid.NewGuid().ToString(), 100);
              cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
              cmd.AddParameter("@Name", mobileNSCoreLib.Db.DbType.String, item.Name, 100);
              cmd.AddParameter("@CriteriaString", mobileNSCoreLib.Db.DbType.String, item.CriteriaString, 255);
              // Null Discount and Given values are stored as -1, so readers must treat -1 as
              // "none" for these columns.
              cmd.AddParameter("@Discount", mobileNSCoreLib.Db.DbType.Int32, item.Discount == null ? -1 : item.Discount);
              cmd.AddParameter("@ObjectRecordType", mobileNSCoreLib.Db.DbType.Int32, item.DiscountRecordType);
              cmd.AddParameter("@Given", mobileNSCoreLib.Db.DbType.Int32, item.Given == null ? -1 : item.Given);
              cmd.AddParameter("@Fold", mobileNSCoreLib.Db.DbType.Double, item.Fold);
              cmd.AddParameter("@IsApplied", mobileNSCoreLib.Db.DbType.Boolean, item.IsApplied);
              cmd.AddParameter("@IsDeffered", mobileNSCoreLib.Db.DbType.Boolean, item.IsDeferred);
              cmd.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
              cmd.AddParameter("@Branch", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID);
              cmd.Execute();
              cmd.ClearParamaters();
            }
          }
          // One row is written per VAT group. Total is not taken from the group but computed as
          // VATBase plus Amount: a base of 100 with an amount of 18 stores 118.
          foreach (var item in slip.VATGroupList)
          {
            sql = "insert into EProductSlipVATGroup(OID, Slip, Rate, VATBase, Amount, Total, Company, Branch)"
                  + "VALUES(?,?,?,?,?,?,?,?)";
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
              cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, Guid.NewGuid().ToString(), 100);
              cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
              cmd.AddParameter("@Rate", mobileNSCoreLib.Db.DbType.Double, item.Rate);
              cmd.AddParameter("@VATBase", mobileNSCoreLib.Db.DbType.Double, item.VATBase);
              cmd.AddParameter("@Amount", mobileNSCoreLib.Db.DbType.Double, item.Amount);
              cmd.AddParameter("@Total", mobileNSCoreLib.Db.DbType.Double, item.VATBase + item.Amount);
              cmd.AddParameter("@Company", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
              cmd.AddParameter("@Branch", mobileNSCoreLib.Db.DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID);
              cmd.Execute();
              cmd.ClearParamaters();
            }
          }

          // Commit happens only after every insert has succeeded. Any earlier exception undoes the
          // deletes as well, so an existing slip is either fully replaced or left as it was.
          t.Commit();
        }
        catch (Exception ex)
        {
          t.RollBack();
          // Callers receive a plain Exception holding only the original message. The original
          // exception type is not preserved, and no inner exception is attached.
          throw new Exception(ex.Message);
        }
      }
    }
    /// <summary>
    /// Removes a slip and all of its child rows in one transaction, then logs the deletion under
    /// the account, if there is one.
    /// </summary>
    public void DeleteProductSlip(NSProductSlip slip)
    {
      using (var t = AppVALVIVIO.dbService.database.CreateTransaction())
      {
        t.Begin();
        try
        {
          // Uses the same type-to-module and label mapping as SaveProductSlip.
          ODataService.enumMNo mno = ODataService.enumMNo.Invoice;
          string loc = teltaRia.Resx.AppLocalization.LBL_SALESINVOICE;
          if (slip.Type == enumSlipType.SalesReturnInvoice)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNINVOICE;
          }
          else if (slip.Type == enumSlipType.SalesReturnDispatch)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNWAYBILL;
          }

          // The same five tables cleared by SaveProductSlip are emptied for this OID. If no rows
          // match, the deletes simply affect nothing.
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlip where OID = ?"))
          {
            cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.Execute();
            cmd.ClearParamaters();
          }
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipTransaction where Slip = ?"))
          {
            cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.Execute();
            cmd.ClearParamaters();
          }
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipTransactionDiscountLine where Slip = ?"))
          {
            cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.Execute();
            cmd.ClearParamaters();
          }
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipDiscountTemplate where Slip = ?"))
          {
            cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.Execute();
            cmd.ClearParamaters();
          }
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("delete from EProductSlipVATGroup where Slip = ?"))
          {
            cmd.AddParameter("@Slip", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.Execute();
            cmd.ClearParamaters();
          }

          // The log call sits inside the try block. If it throws, the deletes above are rolled
          // back too.
          if (slip.CurrAcc != null)
            AddSystemLog(enumLogType.Delete, mno, slip.CurrAcc.OID, string.Format(teltaRia.Resx.AppLocalization.LOG_RECORDDELETED, loc, slip.OID), slip.GrandTotal);
          t.Commit();
        }
        catch (Exception ex)
        {
          t.RollBack();
          throw new Exception(ex.Message);
        }
      }
    }
    /// <summary>
    /// Cancels a slip without removing anything: the header stays, with IsCanceled set to 1 and the
    /// given reason recorded, and all child rows are kept.
    /// </summary>
    public void CancelProductSlip(NSProductSlip slip, int cancelReason)
    {
      using (var t = AppVALVIVIO.dbService.database.CreateTransaction())
      {
        t.Begin();
        try
        {
          ODataService.enumMNo mno = ODataService.enumMNo.Invoice;
          string loc = teltaRia.Resx.AppLocalization.LBL_SALESINVOICE;
          if (slip.Type == enumSlipType.SalesReturnInvoice)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNINVOICE;
          }
          else if (slip.Type == enumSlipType.SalesReturnDispatch)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNWAYBILL;
          }

          // The cancel reason is bound first because it comes first among the placeholders. If the
          // OID matches no row, the update changes nothing and no error is raised, so the log
          // entry below is still written.
          string sql = "update EProductSlip set IsCanceled = 1, CancelReason = ? where OID = ?";
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
          {
            cmd.AddParameter("@CancelReason", mobileNSCoreLib.Db.DbType.Int32, cancelReason);
            cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.Execute();
            cmd.ClearParamaters();
          }

          // A cancellation is logged with the Delete log type but with the canceled message text.
          if (slip.CurrAcc != null)
            AddSystemLog(enumLogType.Delete, mno, slip.CurrAcc.OID, string.Format(teltaRia.Resx.AppLocalization.LOG_RECORDCANCELED, loc, slip.OID), slip.GrandTotal);
          t.Commit();
        }
        catch (Exception ex)
        {
          t.RollBack();
          throw new Exception(ex.Message);
        }
      }
    }
    /// <summary>
    /// Records the document number assigned when the slip was printed and logs it, within a single
    /// transaction.
    /// </summary>
    public void SetProductSlipPrinted(NSProductSlip slip, string documentNo)
    {
      using (var t = AppVALVIVIO.dbService.database.CreateTransaction())
      {
        t.Begin();
        try
        {
          ODataService.enumMNo mno = ODataService.enumMNo.Invoice;
          string loc = teltaRia.Resx.AppLocalization.LBL_SALESINVOICE;
          if (slip.Type == enumSlipType.SalesReturnInvoice)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNINVOICE;
          }
          else if (slip.Type == enumSlipType.SalesReturnDispatch)
          {
            mno = ODataService.enumMNo.Return;
            loc = teltaRia.Resx.AppLocalization.LBL_SALESRETURNWAYBILL;
          }

          // Only DocumentNo changes. The number is passed with a size of 30, and the slip's other
          // columns and child rows are untouched.
          using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("update EProductSlip set DocumentNo = ? where OID = ?"))
          {
            cmd.AddParameter("@DocumentNo", mobileNSCoreLib.Db.DbType.String, documentNo, 30);
            cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, slip.OID, 100);
            cmd.Execute();
            cmd.ClearParamaters();
          }

          // The document number is appended in brackets after the localized message. For "A123"
          // the text ends in " [A123]", and a null number gives " []".
          if (slip.CurrAcc != null)
            AddSystemLog(enumLogType.Update, mno, slip.CurrAcc.OID, string.Format(teltaRia.Resx.AppLocalization.LOG_RECORDPRINTED, loc, slip.OID) + " [" + documentNo + "]", slip.GrandTotal);
          t.Commit();
        }
        catch (Exception ex)
        {
          t.RollBack();
          throw new Exception(ex.Message);
        }
      }
    }
  }
}

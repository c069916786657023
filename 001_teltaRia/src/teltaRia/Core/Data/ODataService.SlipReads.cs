/*
 * Loads saved slips, collections and pending dispatch items from the local database and rebuilds
 * them as NS objects for the rest of the app. Each method builds SQL text, runs it through
 * AppVALVIVIO.dbService.database.CreateQuery and reads columns by position, so a change in a
 * table's column order changes what every "select *" reader gets. Product-line queries share the
 * active company stored in Application.Current.Properties["ACMP"] and the default warehouse
 * parameter, which pick the company-specific units and the stock balance. GetProductSlip is the
 * core reader, and GetVisitPrintKuyumData calls it again for each return slip it collects.
 */
using Acr.UserDialogs;
using mobileNSCoreLib.Odata;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal, e.g.
        /// O'Neil becomes O''Neil. Null stays null, and string concatenation turns it into an empty
        /// literal ''.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #region PRODUCT SLIP

        /// <summary>
        /// Rebuilds one slip with its discount templates, item lines and per-line discount lines,
        /// or returns null when no EProductSlip row has this OID. It runs one extra query for each
        /// item line, so large slips cost one round trip per line.
        /// </summary>
        public NSProductSlip GetProductSlip(string OID)
        {
            NSProductSlip r = null;
            // Fetched once and handed to every NSProductTransaction built below, so all lines
            // share the same discount-type list.
            var discountTypes = AppVALVIVIO.odService.GetItemDiscountTypes();

            string sqlM = "select * from EProductSlip where OID = '" + EscapeSqlValue(OID) + "'";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                // Only the first matching row is read; OID is expected to be unique.
                if (qc.Read())
                {
                    // The constructor's slip type is a starting value only; Type is overwritten
                    // from column 26 a few lines below.
                    r = new NSProductSlip(enumSlipType.SalesOrder);
                    r.OID = qc.GetValueString(0);
                    // Calling .Value on a nullable throws InvalidOperationException when the
                    // column is null, so these header columns must be filled; the nullable codes
                    // further down keep null as is.
                    r.RDate = qc.GetValueDateTime(1).Value;
                    r.IsNew = false;
                    r.CurrAcc = GetCurrAcc(qc.GetValueInt32(4).Value);
                    r.DispatchCurrAcc = GetCurrAcc(qc.GetValueInt32(5).Value);
                    r.PaymentMethod = (enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), qc.GetValueInt32(6).Value);
                    r.DocumentNo = qc.GetValueString(7);
                    r.DueDate = qc.GetValueDateTime(8).Value;
                    r.DueDay = qc.GetValueInt32(9).Value;
                    r.IsVATIncluded = qc.GetValueBool(10).Value;
                    r.SpecCode1 = qc.GetValueInt32(11);
                    r.SpecCode2 = qc.GetValueInt32(12);
                    r.ProjectCode = qc.GetValueInt32(13);
                    r.Desc1 = qc.GetValueString(14);
                    r.Desc2 = qc.GetValueString(15);
                    r.GrossTotal = qc.GetValueDouble(16).Value;
                    r.DiscountTotal = qc.GetValueDouble(17).Value;
                    r.SubDiscountTotal = qc.GetValueDouble(18).Value;
                    r.NetTotal = qc.GetValueDouble(19).Value;
                    r.VATTotal = qc.GetValueDouble(20).Value;
                    r.GrandTotal = qc.GetValueDouble(21).Value;
                    r.Type = (enumSlipType)Enum.ToObject(typeof(enumSlipType), qc.GetValueInt32(26).Value);
                    r.SignaturePoints = qc.GetValueString(27);
                    r.Signature64 = qc.GetValueString(28);
                    r.HasMaturityIssue = qc.GetValueBool(29).Value;
                    r.IssueMaturityMessage = qc.GetValueString(30);
                    r.HasRiskIssue = qc.GetValueBool(31).Value;
                    r.IssueRiskMessage = qc.GetValueString(32);
                    r.Dis1 = qc.GetValueDouble(33).Value;
                    r.Dis1OID = qc.GetValueInt32(34).Value;
                    r.ShipToDate = qc.GetValueDateTime(36).Value;
                    r.EarnedPoints = qc.GetValueDouble(37).Value;

                 
                    // PaymentMethodIndex mirrors the enum's integer value, and OldGrandTotal keeps
                    // the total as it was stored before any edit.
                    r.PaymentMethodIndex = (int)r.PaymentMethod;
                    r.OldGrandTotal = r.GrandTotal;
                    r.Items = new List<NSProductTransaction>();
                    r.DiscountTemplates = new List<NSProductSlipDiscountTemplate>();

                    // Templates are read by position: 4 Discount, 6 Given, 7 Fold, 8 IsApplied, 9
                    // IsDeferred.
                    sqlM = "select * from EProductSlipDiscountTemplate where Slip = '" + EscapeSqlValue(OID) + "'";
                    using (var qt = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
                    {
                        while (qt.Read())
                        {
                            NSProductSlipDiscountTemplate t = new NSProductSlipDiscountTemplate();
                            t.Discount = qt.GetValueInt32(4);
                            t.Given = qt.GetValueInt32(6);
                            t.Fold = qt.GetValueDouble(7).Value;
                            t.IsApplied = qt.GetValueBool(8).Value;
                            t.IsDeferred = qt.GetValueBool(9).Value;
                            r.DiscountTemplates.Add(t);
                        }
                    }

                    // Each line needs a matching Product row, because of the plain join on p.OID =
                    // tr.Product. ProductExtra, Warehouse, WHBalance and PendingDispItem are left
                    // joins, so their columns may be null. The result order is fixed: 0–10 product
                    // data, 11–31 transaction data, 32 the pending item's quantity.
                    sqlM = "select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit,p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2, tr.OID, tr.Quantity, tr.Unit, tr.VAT, tr.LocalUnitPrice, tr.UnitPrice, tr.VATPrice, tr.IsPriceModified, tr.VATInc, tr.IsFree, tr.FDiscount, tr.FGiven, tr.FFold, tr.Reason, tr.DueDay, tr.Descp, tr.OC, tr.SetGuid, tr.SerialNo, tr.DispatchItem, tr.Qty2, dpw.Quantity " +
                            " from EProductSlipTransaction tr " +
                            " , Product p " +
                            " left join ProductExtra e on (e.Product = p.OID and e.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + " ) " +
                            " left join Warehouse w on (w.Code = '" + EscapeSqlValue(Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH))) + "' and w.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                            " left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                            " left join PendingDispItem dpw on (dpw.OID = tr.DispatchItem)" +
                            " where tr.Slip = '" + EscapeSqlValue(OID) + "' " +
                            "  and p.OID = tr.Product ";
                    // Index numbers lines from 0 in the order the query returns them; there is no
                    // ORDER BY.
                    int idx = 0;

                    // Sorguyu çalıştır
                    using (var qi = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
                    {
                        while (qi.Read())
                        {
                            NSProductTransaction t = new NSProductTransaction(discountTypes);
                            t.Index = idx++;
                            t.Product = qi.GetValueInt32(0).Value;
                            t.Code = qi.GetValueString(1);
                            // The product name is upper-cased, so the Name column must not be
                            // null.
                            t.Name = qi.GetValueString(2).ToUpper();
                            t.VAT = qi.GetValueDouble(3).Value;
                            t.sSalesUnit = qi.GetValueInt32(4).Value;
                            t.sPriceUnit = qi.GetValueInt32(5).Value;
                            t.eSalesUnit = qi.GetValueInt32(6);
                            t.ePriceUnit = qi.GetValueInt32(7);
                            // TotalBalance stays null when the product has no WHBalance row in the
                            // default warehouse.
                            t.TotalBalance = qi.GetValueDouble(8);
                            t.AddGrp1 = qi.GetValueInt32(9);
                            t.AddGrp2 = qi.GetValueInt32(10);

                            // Without a company ProductExtra row, the product's own sales and
                            // price units are used. For example, a null eSalesUnit with sSalesUnit
                            // 5 gives 5.
                            if (!t.eSalesUnit.HasValue)
                                t.eSalesUnit = t.sSalesUnit;

                            if (!t.ePriceUnit.HasValue)
                                t.ePriceUnit = t.sPriceUnit;

                            // Runs after both unit fields are set and before Units is searched on
                            // the next line.
                            t.FillUnits();

                            // List.Find gives null when the stored unit is not in Units.
                            // BaseQuantity below reads its Denominator and Numerator, so the
                            // stored unit must be present.
                            t.Unit = t.Units.Find(v => v.OID == qi.GetValueInt32(13).Value);
                            t.Oid = qi.GetValueString(11);
                            t.Quantity = qi.GetValueDouble(12).Value;
                            // The VAT saved on the line replaces the product's SalesVATRate read
                            // above.
                            t.VAT = qi.GetValueDouble(14).Value;
                            t.LocalUnitPrice = qi.GetValueDouble(15).Value;
                            t.UnitPrice = qi.GetValueDouble(16).Value;
                            t.VATPrice = qi.GetValueDouble(17).Value;
                            t.IsPriceModified = qi.GetValueBool(18).Value;
                            t.IsVATIncluded = qi.GetValueBool(19).Value;
                            t.IsFree = qi.GetValueBool(20).Value;

                            t.FDiscount = qi.GetValueInt32(21);
                            t.FGiven = qi.GetValueInt32(22);
                            t.FFold = qi.GetValueDouble(23);

                            // A return reason is looked up only when the column is not null.
                            if (qi.GetValueInt32(24).HasValue)
                                t.Reason = GetReturnReason(qi.GetValueInt32(24).Value);

                            t.DueDay = qi.GetValueInt32(25).Value;
                            t.Description = qi.GetValueString(26);
                            t.OptionalCampaign = qi.GetValueInt32(27);

                            // A non-empty value must be in GUID format, or the Guid constructor
                            // throws FormatException.
                            if (qi.GetValueString(28) != null && !string.IsNullOrEmpty(qi.GetValueString(28)))
                                t.SetGuid = new Guid(qi.GetValueString(28));
                            t.SerialNo = qi.GetValueString(29);
                            t.DispatchItem = qi.GetValueString(30);
                            // A null Qty2 reads as 0.
                            if (!qi.GetValueDouble(31).HasValue) t.Quantity2 = 0;
                            else t.Quantity2 = qi.GetValueDouble(31).Value;
                            // Only lines linked to a pending dispatch item are flagged. The text
                            // is Quantity2 over the pending quantity, e.g. Qty2 3 and pending 10
                            // give "3 / 10". It stays unset when no PendingDispItem row joined.
                            if(!String.IsNullOrEmpty(t.DispatchItem))
                            {
                                t.HasDispatchItem = true;
                                if (qi.GetValueDouble(32).HasValue)
                                    t.DispatchItemQuantityString = t.Quantity2.ToString() + " / " + qi.GetValueDouble(32).Value.ToString();
                            }

                            // Converts the line quantity to base units. For example, Quantity 2 in
                            // a unit with Denominator 12 and Numerator 1 gives 2 * 12 / 1 = 24.
                            t.BaseQuantity = ((t.Quantity * t.Unit.Denominator) / t.Unit.Numerator);


                            // The slip and the line OID are both needed to select this line's
                            // discount rows.
                            sqlM = "select * from EProductSlipTransactionDiscountLine where Slip = '" + EscapeSqlValue(OID) + "' and ItemTr = '" + EscapeSqlValue(t.Oid) + "'";
                            using (var qcc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
                            {
                                while (qcc.Read())
                                {
                                    // Only discount types already in DiscountLines, which come
                                    // from the discountTypes passed to the constructor, take
                                    // stored values; rows for any other type are skipped.
                                    var r2 = t.DiscountLines.Find(o => o.DiscountType == qcc.GetValueInt32(3).Value);
                                    if (r2 != null)
                                    {
                                        r2.DiscountType = qcc.GetValueInt32(3).Value;
                                        r2.Rate = qcc.GetValueDouble(5).Value;
                                        r2.Total = qcc.GetValueDouble(6).Value;
                                        r2.IsModified = qcc.GetValueBool(7).Value;
                                        r2.Discount = qcc.GetValueInt32(8);
                                        r2.Given = qcc.GetValueInt32(9);

                                    }
                                }
                            }

                            r.Items.Add(t);
                        }
                    }

                }
            }
            // Null when no slip matched; otherwise Items and DiscountTemplates are always non-null
            // lists, possibly empty.
            return r;

        }

        #endregion

        /// <summary>
        /// Builds the data for a visit printout for one account. It holds the first unsent Type 10
        /// slip with no document number (or an empty slip), the account's unsent collections that
        /// match the filter, and the items of its unsent Type 12 or 31 slips. It always returns a
        /// slip, never null.
        /// </summary>
        public NSProductSlip GetVisitPrintKuyumData(int currAcc)
        {
            // Created before the query, so the method returns an object even when no slip row
            // exists.
            NSProductSlip r = new NSProductSlip(enumSlipType.SalesInvoice);
            var discountTypes = AppVALVIVIO.odService.GetItemDiscountTypes();


            // The account number is an int, so it goes into the SQL unquoted. IFNULL treats a null
            // DocumentNo the same as an empty one.
            string sqlM = "select * from EProductSlip where Type = 10 and CurrAcc = " + currAcc + " and IsSend = 0 and IFNULL(DocumentNo,'') = '' ";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                // Only the first matching slip is loaded; other matches are ignored.
                if (qc.Read())
                {

                    r.OID = qc.GetValueString(0);
                    // Same header mapping as GetProductSlip, except ShipToDate and EarnedPoints
                    // are not read here.
                    r.RDate = qc.GetValueDateTime(1).Value;
                    r.IsNew = false;
                    r.CurrAcc = GetCurrAcc(qc.GetValueInt32(4).Value);
                    r.DispatchCurrAcc = GetCurrAcc(qc.GetValueInt32(5).Value);
                    r.PaymentMethod = (enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), qc.GetValueInt32(6).Value);
                    r.DocumentNo = qc.GetValueString(7);
                    r.DueDate = qc.GetValueDateTime(8).Value;
                    r.DueDay = qc.GetValueInt32(9).Value;
                    r.IsVATIncluded = qc.GetValueBool(10).Value;
                    r.SpecCode1 = qc.GetValueInt32(11);
                    r.SpecCode2 = qc.GetValueInt32(12);
                    r.ProjectCode = qc.GetValueInt32(13);
                    r.Desc1 = qc.GetValueString(14);
                    r.Desc2 = qc.GetValueString(15);
                    r.GrossTotal = qc.GetValueDouble(16).Value;
                    r.DiscountTotal = qc.GetValueDouble(17).Value;
                    r.SubDiscountTotal = qc.GetValueDouble(18).Value;
                    r.NetTotal = qc.GetValueDouble(19).Value;
                    r.VATTotal = qc.GetValueDouble(20).Value;
                    r.GrandTotal = qc.GetValueDouble(21).Value;
                    r.Type = (enumSlipType)Enum.ToObject(typeof(enumSlipType), qc.GetValueInt32(26).Value);
                    r.SignaturePoints = qc.GetValueString(27);
                    r.Signature64 = qc.GetValueString(28);
                    r.HasMaturityIssue = qc.GetValueBool(29).Value;
                    r.IssueMaturityMessage = qc.GetValueString(30);
                    r.HasRiskIssue = qc.GetValueBool(31).Value;
                    r.IssueRiskMessage = qc.GetValueString(32);
                    r.Dis1 = qc.GetValueDouble(33).Value;
                    r.Dis1OID = qc.GetValueInt32(34).Value;


                
                    r.PaymentMethodIndex = (int)r.PaymentMethod;
                    r.OldGrandTotal = r.GrandTotal;
                    r.Items = new List<NSProductTransaction>();
                    r.DiscountTemplates = new List<NSProductSlipDiscountTemplate>();

                    // The slip's OID is known only from the row just read, so the child queries
                    // key on r.OID.
                    sqlM = "select * from EProductSlipDiscountTemplate where Slip = '" + EscapeSqlValue(r.OID) + "'";
                    using (var qt = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
                    {
                        while (qt.Read())
                        {
                            NSProductSlipDiscountTemplate t = new NSProductSlipDiscountTemplate();
                            t.Discount = qt.GetValueInt32(4);
                            t.Given = qt.GetValueInt32(6);
                            t.Fold = qt.GetValueDouble(7).Value;
                            t.IsApplied = qt.GetValueBool(8).Value;
                            t.IsDeferred = qt.GetValueBool(9).Value;
                            r.DiscountTemplates.Add(t);
                        }
                    }

                    // Same line query as GetProductSlip without the PendingDispItem join, so
                    // dispatch fields and Quantity2 are left untouched on these lines.
                    sqlM = "select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit,p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2, tr.OID, tr.Quantity, tr.Unit, tr.VAT, tr.LocalUnitPrice, tr.UnitPrice, tr.VATPrice, tr.IsPriceModified, tr.VATInc, tr.IsFree, tr.FDiscount, tr.FGiven, tr.FFold, tr.Reason, tr.DueDay, tr.Descp, tr.OC, tr.SetGuid, tr.SerialNo " +
                            " from EProductSlipTransaction tr " +
                            " , Product p " +
                            " left join ProductExtra e on (e.Product = p.OID and e.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + " ) " +
                            " left join Warehouse w on (w.Code = '" + EscapeSqlValue(Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH))) + "' and w.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                            " left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                            " where tr.Slip = '" + EscapeSqlValue(r.OID) + "' " +
                            "  and p.OID = tr.Product ";
                    int idx = 0;
                    using (var qi = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
                    {
                        while (qi.Read())
                        {
                            NSProductTransaction t = new NSProductTransaction(discountTypes);
                            t.Index = idx++;
                            t.Product = qi.GetValueInt32(0).Value;
                            t.Code = qi.GetValueString(1);
                            t.Name = qi.GetValueString(2).ToUpper();
                            t.VAT = qi.GetValueDouble(3).Value;
                            t.sSalesUnit = qi.GetValueInt32(4).Value;
                            t.sPriceUnit = qi.GetValueInt32(5).Value;
                            t.eSalesUnit = qi.GetValueInt32(6);
                            t.ePriceUnit = qi.GetValueInt32(7);
                            t.TotalBalance = qi.GetValueDouble(8);
                            t.AddGrp1 = qi.GetValueInt32(9);
                            t.AddGrp2 = qi.GetValueInt32(10);

                            if (!t.eSalesUnit.HasValue)
                                t.eSalesUnit = t.sSalesUnit;

                            if (!t.ePriceUnit.HasValue)
                                t.ePriceUnit = t.sPriceUnit;
                            t.FillUnits();

                            // The stored unit must be among Units for the BaseQuantity step below,
                            // as in GetProductSlip.
                            t.Unit = t.Units.Find(v => v.OID == qi.GetValueInt32(13).Value);
                            t.Oid = qi.GetValueString(11);
                            t.Quantity = qi.GetValueDouble(12).Value;
                            t.VAT = qi.GetValueDouble(14).Value;
                            t.LocalUnitPrice = qi.GetValueDouble(15).Value;
                            t.UnitPrice = qi.GetValueDouble(16).Value;
                            t.VATPrice = qi.GetValueDouble(17).Value;
                            t.IsPriceModified = qi.GetValueBool(18).Value;
                            t.IsVATIncluded = qi.GetValueBool(19).Value;
                            t.IsFree = qi.GetValueBool(20).Value;

                            t.FDiscount = qi.GetValueInt32(21);
                            t.FGiven = qi.GetValueInt32(22);
                            t.FFold = qi.GetValueDouble(23);

                            if (qi.GetValueInt32(24).HasValue)
                                t.Reason = GetReturnReason(qi.GetValueInt32(24).Value);

                            t.DueDay = qi.GetValueInt32(25).Value;
                            t.Description = qi.GetValueString(26);
                            t.OptionalCampaign = qi.GetValueInt32(27);

                            if (qi.GetValueString(28) != null && !string.IsNullOrEmpty(qi.GetValueString(28)))
                                t.SetGuid = new Guid(qi.GetValueString(28));

                            t.SerialNo = qi.GetValueString(29);
                            // Same base-unit conversion, e.g. 3 in a unit with Denominator 6 and
                            // Numerator 1 gives 18.
                            t.BaseQuantity = ((t.Quantity * t.Unit.Denominator) / t.Unit.Numerator);


                            sqlM = "select * from EProductSlipTransactionDiscountLine where Slip = '" + EscapeSqlValue(r.OID) + "' and ItemTr = '" + EscapeSqlValue(t.Oid) + "'";
                            using (var qcc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
                            {
                                while (qcc.Read())
                                {
                                    var r2 = t.DiscountLines.Find(o => o.DiscountType == qcc.GetValueInt32(3).Value);
                                    if (r2 != null)
                                    {
                                        r2.DiscountType = qcc.GetValueInt32(3).Value;
                                        r2.Rate = qcc.GetValueDouble(5).Value;
                                        r2.Total = qcc.GetValueDouble(6).Value;
                                        r2.IsModified = qcc.GetValueBool(7).Value;
                                        r2.Discount = qcc.GetValueInt32(8);
                                        r2.Given = qcc.GetValueInt32(9);

                                    }
                                }
                            }

                            r.Items.Add(t);
                        }
                    }
                }
                else
                {
                    // With no open slip, the account is both the customer and the dispatch
                    // account, and the lists start empty so callers can add to them.
                    r.CurrAcc = AppVALVIVIO.odService.GetCurrAcc(currAcc);
                    r.DispatchCurrAcc = AppVALVIVIO.odService.GetCurrAcc(currAcc);
                    r.Items = new List<NSProductTransaction>();
                    r.DiscountTemplates = new List<NSProductSlipDiscountTemplate>();
                }
            }

            #region COLLECTIONS
            // Collections are loaded whether or not a slip was found.
            r.Collections = new List<NSCollection>();

            // Only unsent rows with CType 0 and an empty or null BankBranch for this account are
            // read.
            sqlM = "select * from ECollection where CurrAcc = " + currAcc.ToString() + " and CType = 0 and IFNULL(BankBranch,'') = '' and IsSend = 0";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                while (qc.Read())
                {
                    NSCollection c = new NSCollection();
                    // Column 0 must hold a GUID string, or the Guid constructor throws
                    // FormatException.
                    c.OID = new Guid(qc.GetValueString(0));
                    c.IsNew = false;
                    c.RDate = qc.GetValueDateTime(1).Value;
                    // Every row read here is tagged Cash, without reading the stored type column.
                    c.Type = enumCollectionType.Cash;
                    c.ReceiptNumber = qc.GetValueString(7);
                    // A null due date becomes today's date.
                    c.DueDate = qc.GetValueDateTime(9).HasValue ? qc.GetValueDateTime(9).Value : DateTime.Today;
                    c.Description = qc.GetValueString(6);
                    // A null description becomes an empty string.
                    if (string.IsNullOrEmpty(c.Description)) c.Description = "";
                    c.Amount = qc.GetValueDouble(20).Value;
                    c.Currency = qc.GetValueInt32(25);
                    c.ExRate = qc.GetValueDouble(26).Value;


                    r.Collections.Add(c);
                }
            }
            #endregion

            #region RETURNS

            // Return lines from all matching slips go into one flat list, so lines from different
            // slips appear together in query order.
            r.ReturnItems = new List<NSProductTransaction>();
            // Unsent Type 12 or 31 slips without a document number are read; only their OIDs are
            // used from this query.
            sqlM = "select * from EProductSlip where Type in (" + 12 + "," + 31 + ") and CurrAcc = " + currAcc.ToString() + " and IsSend = 0 and IFNULL(DocumentNo,'') = '' ";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                while (qc.Read())
                {
                    // Each slip is reloaded in full through GetProductSlip, which costs one more
                    // set of queries per return slip.
                    var r2 = AppVALVIVIO.odService.GetProductSlip(qc.GetValueString(0));
                    if (r2 != null)
                    {
                        // Totals are recalculated on the reloaded slip before its items are copied
                        // over.
                        r2.CalculateSlipTotals(false);
                        foreach (var t2 in r2.Items)
                        {
                            r.ReturnItems.Add(t2);
                        }
                    }

                }
            }
            #endregion

            // Makes sure the returned slip always carries an account, even if the lookups above
            // gave none.
            if (r.CurrAcc == null)
            {
                r.CurrAcc = AppVALVIVIO.odService.GetCurrAcc(currAcc);
            }
            return r;
        }

        /// <summary>
        /// Returns the OID of an unsent EOrderSlip with Type 310. It returns an empty string, not
        /// null, when there is none. With several matches it takes whichever row the query gives
        /// first.
        /// </summary>
        public string GetActiveLoadingRequestSlip()
        {
            string r = "";
            string sqlM = "select OID from EOrderSlip where IsSend = 0 and Type = 310";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                if (qc.Read())
                {
                    r = qc.GetValueString(0);
                }
            }

            return r;

        }

        /// <summary>
        /// Lists the pending dispatch items for an account that no slip line has claimed yet, as
        /// product lines ready to add to a slip. No discount lines are loaded for them.
        /// </summary>
        public List<NSProductTransaction> GetPendingDispatches(int currAccOID)
        {
            List<NSProductTransaction> result = new List<NSProductTransaction>();

            var discountTypes = AppVALVIVIO.odService.GetItemDiscountTypes();

            // Columns 0–10 match the slip-line queries. Then come 11 Quantity, 12 Unit, 13
            // UnitPrice, 14 IsFree and 15 the pending item's OID. The NOT IN subquery leaves out
            // any item already named in some EProductSlipTransaction's DispatchItem, whatever slip
            // it belongs to.
            string sqlM = "select p.OID, p.Code, p.Name, p.SalesVATRate, " +
                "p.SalesUnit as sSalesUnit," +
                "p.PriceUnit as sPriceUnit," +
                "e.SalesUnit as eSalesUnit," +
                "e.PriceUnit as ePriceUnit," +
                " wb.Amount as whAmount, " +
                "p.AddGrp1, p.AddGrp2, " +
                " pi.Quantity, pi.Unit, pi.UnitPrice, pi.IsFree, pi.OID " +
                " from Product p, PendingDispItem pi, PendingDisp pid " +
                " left join ProductExtra e on (e.Product = p.OID and e.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + " ) " +
                " left join Warehouse w on (w.Code = '" + EscapeSqlValue(Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH))) + "' and w.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                " left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                "where pid.OID = pi.SlipOID\r\n" +
                "  and p.OID = pi.Product\r\n" +
                "  and pid.CurrAcc = " + currAccOID.ToString() + "\r\n" +
                "  and pi.OID not in (select DispatchItem from EProductSlipTransaction where IFNULL(DispatchItem,'') <> '' )\r\n" +
                "";

            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                // Index numbers the results from 0 in query order.
                int idx = 0;
                while (qc.Read())
                {
                    NSProductTransaction t = new NSProductTransaction(discountTypes);
                    t.Index = idx++;
                    t.Product = qc.GetValueInt32(0).Value;
                    t.Code = qc.GetValueString(1);
                    t.Name = qc.GetValueString(2).ToUpper();
                    t.VAT = qc.GetValueDouble(3).Value;
                    t.sSalesUnit = qc.GetValueInt32(4).Value;
                    t.sPriceUnit = qc.GetValueInt32(5).Value;
                    t.eSalesUnit = qc.GetValueInt32(6);
                    t.ePriceUnit = qc.GetValueInt32(7);
                    t.TotalBalance = qc.GetValueDouble(8);
                    t.AddGrp1 = qc.GetValueInt32(9);
                    t.AddGrp2 = qc.GetValueInt32(10);

                    // On these lines Oid holds the pending dispatch item's OID, not a slip
                    // transaction OID.
                    t.Oid = qc.GetValueString(15);
                    // Quantity2 starts at 0 for an item not yet dispatched.
                    t.Quantity2 = 0;

                    // Falls back to the product's own units, as in the slip readers.
                    if (!t.eSalesUnit.HasValue)
                        t.eSalesUnit = t.sSalesUnit;

                    if (!t.ePriceUnit.HasValue)
                        t.ePriceUnit = t.sPriceUnit;

                    t.FillUnits();

                    // The pending unit must be among Units, or the BaseQuantity step two lines
                    // below has no unit to read.
                    t.Unit = t.Units.Find(v => v.OID == qc.GetValueInt32(12).Value);
                    t.Quantity = qc.GetValueDouble(11).Value;
                    t.UnitPrice = qc.GetValueDouble(13).Value;
                    // For example, Quantity 5 in a unit with Denominator 10 and Numerator 1 gives
                    // a BaseQuantity of 50.
                    t.BaseQuantity = ((t.Quantity * t.Unit.Denominator) / t.Unit.Numerator);

                    result.Add(t);
                }
            }

            // Empty when the account has no unclaimed pending items.
            return result;

        }

        /// <summary>
        /// Returns the stored VisitID of a collection, or null when no row has this OID or the
        /// column is null.
        /// </summary>
        public string GetCollectionVisitID(string OID)
        {
            string r = null;
            var discountTypes = AppVALVIVIO.odService.GetItemDiscountTypes();

            string sqlM = "select VisitID from ECollection where OID = '" + EscapeSqlValue(OID) + "'";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                if (qc.Read())
                {
                    r = qc.GetValueString(0);
                }
            }
            return r;

        }

        /// <summary>
        /// Rebuilds one collection from ECollection by column position, or returns null when no row
        /// has this OID.
        /// </summary>
        public NSCollection GetCollection(string OID)
        {
            NSCollection r = null;

            var prms = Application.Current.Properties["LPRMS"] as List<NSParameter>;

            string sqlM = "select * from ECollection where OID = '" + EscapeSqlValue(OID) + "'";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                if (qc.Read())
                {
                    r = new NSCollection();
                    // OID is parsed from the argument, not the row, so the argument must be a GUID
                    // string or FormatException is thrown.
                    r.OID = new Guid(OID);
                    r.IsNew = false;
                    r.RDate = qc.GetValueDateTime(1).Value;

                    // Column 4 maps 0–4 to Cash, CreditCard, Check, PNote and Bank; any other
                    // value leaves Type at its default.
                    if (qc.GetValueInt32(4).Value == 0)
                        r.Type = enumCollectionType.Cash;
                    else if (qc.GetValueInt32(4).Value == 1)
                        r.Type = enumCollectionType.CreditCard;
                    else if (qc.GetValueInt32(4).Value == 2)
                        r.Type = enumCollectionType.Check;
                    else if (qc.GetValueInt32(4).Value == 3)
                        r.Type = enumCollectionType.PNote;
                    else if (qc.GetValueInt32(4).Value == 4)
                        r.Type = enumCollectionType.Bank;

                    r.CurrAcc = GetCurrAcc(qc.GetValueInt32(5).Value);
                    r.Description = qc.GetValueString(6);
                    r.ReceiptNumber = qc.GetValueString(7);
                    r.SerialNo = qc.GetValueString(8);
                    // A null due date becomes today's date.
                    r.DueDate = qc.GetValueDateTime(9).HasValue ? qc.GetValueDateTime(9).Value : DateTime.Today;

                    r.SpecCode = qc.GetValueInt32(10);
                    r.ProjectCode = qc.GetValueInt32(11);

                    r.CreditCardPlan = qc.GetValueInt32(12);

                    r.Debtor = qc.GetValueString(14);
                    r.AccountNo = qc.GetValueString(15);
                    r.IBANNo = qc.GetValueString(16);
                    r.PaymentPlace = qc.GetValueString(17);
                    r.BankName = qc.GetValueString(18);
                    r.BankBranch = qc.GetValueString(19);

                    r.Amount = qc.GetValueDouble(20).Value;
                    // OldAmount keeps the stored amount separate from later edits to Amount.
                    r.OldAmount = r.Amount;
                    // A null IsEnd reads as false.
                    r.IsEnd = qc.GetValueBool(21).HasValue ? qc.GetValueBool(21).Value : false;

                    // With no separate account in column 22, VCurrAcc is the same account as
                    // CurrAcc.
                    if (qc.GetValueInt32(22).HasValue)
                        r.VCurrAcc = AppVALVIVIO.odService.GetCurrAcc(qc.GetValueInt32(22).Value);
                    else
                        r.VCurrAcc = r.CurrAcc;

                    r.Currency = qc.GetValueInt32(25);
                    // ExRate uses .Value, so column 26 must not be null.
                    r.ExRate = qc.GetValueDouble(26).Value;

                }
            }

            return r;
        }


    }
}

using System;
using System.Collections.Generic;
using mobileNSCoreLib.Db;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    // Reads that the pages and the other pieces call and no piece defined: totals of what is not sent yet,
    // today's route and visits, ship-to customers, order slips.
    public partial class ODataService
    {
        private static int CurrentCompany
        {
            get { return (Application.Current.Properties["ACMP"] as NSCompany).OID; }
        }

        private static double SumOf(string sql)
        {
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (query.Read() && query.GetValueDouble(0) != null)
                    return (double)query.GetValueDouble(0);
            }
            return 0;
        }

        private static bool HasRow(string sql)
        {
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                return query.Read();
            }
        }

        // Sales invoices and waybills made on the device and not sent yet.
        public double GetCurrAccSalesTotals(int currAcc)
        {
            return SumOf(string.Format("select SUM(GrandTotal) from EProductSlip where CurrAcc = {0} and IsSend = 0 and IsCanceled = 0 and Type in ({1}, {2})",
                currAcc, (int)enumSlipType.SalesInvoice, (int)enumSlipType.SalesDispatch));
        }

        // Sales return invoices and waybills made on the device and not sent yet.
        public double GetCurrAccReturnTotals(int currAcc)
        {
            return SumOf(string.Format("select SUM(GrandTotal) from EProductSlip where CurrAcc = {0} and IsSend = 0 and IsCanceled = 0 and Type in ({1}, {2})",
                currAcc, (int)enumSlipType.SalesReturnInvoice, (int)enumSlipType.SalesReturnDispatch));
        }

        // Sales orders made on the device and not sent yet.
        public double GetCurrAccSalesOrderTotals(int currAcc)
        {
            return SumOf(string.Format("select SUM(GrandTotal) from EOrderSlip where CurrAcc = {0} and IsSend = 0 and IsCanceled = 0 and Type = {1}",
                currAcc, (int)enumSlipType.SalesOrder));
        }

        // Collections not sent yet, in local currency.
        public double GetCurrAccCollectionSettTotals(int currAcc)
        {
            return SumOf(string.Format("select SUM(Amount * ExRate) from ECollection where CurrAcc = {0} and IsSend = 0", currAcc));
        }

        // As GetCurrAccCollectionTotals, without the collection being edited.
        public double GetCurrAccCollectionTotalsRisk(int currAcc, string collectionOID)
        {
            return SumOf(string.Format("select SUM(Amount * ExRate) from ECollection where CurrAcc = {0} and IsSend = 0 and OID <> '{1}'", currAcc, EscapeSqlValue(collectionOID)))
                + SumOf(string.Format("select SUM(GrandTotal) from EProductSlip where CurrAcc = {0} and IsSend = 0 and Type = {1} and IsCanceled = 0 and PaymentMethod = 0", currAcc, (int)enumSlipType.SalesInvoice));
        }

        // Today's cash collections of the customer, without the collection being edited.
        public double GetCurrAccCollectionCashTotals(int currAcc, string collectionOID)
        {
            return SumOf(string.Format("select SUM(Amount * ExRate) from ECollection where CurrAcc = {0} and CType = {1} and date(RDate) = '{2:yyyy-MM-dd}' and OID <> '{3}'",
                currAcc, (int)enumCollectionType.Cash, DateTime.Today, EscapeSqlValue(collectionOID)));
        }

        public bool IsCurrAccInRoute(int currAcc)
        {
            return HasRow(string.Format("select CurrAcc from RouteDef where CurrAcc = {0} and RDate = '{1:yyyy-MM-dd}' and Company = {2}", currAcc, DateTime.Today, CurrentCompany));
        }

        public bool IsCurrAccHasVisitToday(int currAcc)
        {
            return HasRow(string.Format("select CurrAcc from EVisitInfo where CurrAcc = {0} and date(StartDate) = '{1:yyyy-MM-dd}' and Company = {2}", currAcc, DateTime.Today, CurrentCompany));
        }

        // A returned product (with its serial) must have been invoiced to the customer.
        public bool CheckProductForReturn(int product, int currAcc, string serialNo)
        {
            return HasRow(string.Format("select i.OID from Invoice i, InvoiceItem t where t.InvoiceID = i.OID and i.CurrAcc = {0} and t.Product = {1}{2}",
                currAcc, product, string.IsNullOrEmpty(serialNo) ? "" : " and t.SerialNo = '" + EscapeSqlValue(serialNo) + "'"));
        }

        // The branch the customer belongs to (the current branch when none is listed).
        public int GetCurrAccBranch(int currAcc)
        {
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Branch from CurrAccBranches where CurrAcc = {0}", currAcc)))
            {
                if (query.Read() && query.GetValueInt32(0).HasValue)
                    return query.GetValueInt32(0).Value;
            }
            return (Application.Current.Properties["ABCH"] as NSBranch).OID;
        }

        // Names of the groups (AddGrp1) of the ship-to points of a main customer that have pending dispatches.
        public List<string> GetMainCustomerShipmentAddGrp1s(int currAcc)
        {
            List<string> ret = new List<string>();
            string sql = string.Format("select distinct g.Name from CurrAcc c, CurrAccAddGrp g where c.DistributorMainCustomer = {0} and g.OID = c.AddGrp1" +
                " and exists(select * from PendingDisp p where p.ShipTo = c.OID and p.Company = {1})", currAcc, CurrentCompany);
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (query.Read())
                    ret.Add(query.GetValueString(0));
            }
            return ret;
        }

        // The ship-to point of the main customer that is in the given group (AddGrp1); null when there is none.
        public NSCurrAcc GetMainCustomerShipToFromAddGrp1(int addGrp1, NSCurrAcc currAcc)
        {
            int? oid = null;
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID from CurrAcc where DistributorMainCustomer = {0} and AddGrp1 = {1}",
                currAcc.DistributorMainCustomer.HasValue ? currAcc.DistributorMainCustomer.Value : currAcc.OID, addGrp1)))
            {
                if (query.Read())
                    oid = query.GetValueInt32(0);
            }
            return oid.HasValue ? GetCurrAcc(oid.Value) : null;
        }

        public string GetOrderSlipVisitID(string OID)
        {
            return GetVisitIDOf("EOrderSlip", OID);
        }

        public string GetProductSlipVisitID(string OID)
        {
            return GetVisitIDOf("EProductSlip", OID);
        }

        private static string GetVisitIDOf(string table, string OID)
        {
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery("select VisitID from " + table + " where OID = '" + EscapeSqlValue(OID) + "'"))
            {
                if (query.Read())
                    return query.GetValueString(0);
            }
            return null;
        }

        // A sales order as GetProductSlip reads a product slip (the order tables have no serials nor dispatch lines).
        public NSProductSlip GetOrderSlip(string OID)
        {
            NSProductSlip r = null;
            var discountTypes = AppVALVIVIO.odService.GetItemDiscountTypes();

            string sqlM = "select OID, RDate, ActivityID, IsSend, CurrAcc, ShipTo, PaymentMethod, DocumentNo, DueDate, DueDay, IsVATIncluded, SpecCode1, SpecCode2, ProjectCode, Descp1, Descp2, GrossTotal, DiscountTotal, SubDiscountTotal, NetTotal, VATTotal, GrandTotal, IsCanceled, CancelReason, Company, Branch, Type, SignaturePoints, Signature64, HasMaturityIssue, MaturityIssueMessage, HasRiskIssue, IssueRiskMessage, Dis1, Dis1OID, VisitID, ShipToDate, EarnedPoints from EOrderSlip where OID = '" + EscapeSqlValue(OID) + "'";
            using (var qc = AppVALVIVIO.dbService.database.CreateQuery(sqlM))
            {
                if (qc.Read())
                {
                    r = new NSProductSlip(enumSlipType.SalesOrder);
                    r.OID = qc.GetValueString(0);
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

                 
                    r.PaymentMethodIndex = (int)r.PaymentMethod;
                    r.OldGrandTotal = r.GrandTotal;
                    r.Items = new List<NSProductTransaction>();
                    r.DiscountTemplates = new List<NSProductSlipDiscountTemplate>();

                    sqlM = "select * from EOrderSlipDiscountTemplate where Slip = '" + EscapeSqlValue(OID) + "'";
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

                    sqlM = "select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit,p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2, tr.OID, tr.Quantity, tr.Unit, tr.VAT, tr.LocalUnitPrice, tr.UnitPrice, tr.VATPrice, tr.IsPriceModified, tr.VATInc, tr.IsFree, tr.FDiscount, tr.FGiven, tr.FFold, tr.Reason, tr.DueDay, tr.Descp, tr.OC, tr.SetGuid, null as SerialNo, null as DispatchItem, null as Qty2, null as Quantity " +
                            " from EOrderSlipTransaction tr " +
                            " , Product p " +
                            " left join ProductExtra e on (e.Product = p.OID and e.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + " ) " +
                            " left join Warehouse w on (w.Code = '" + EscapeSqlValue(Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH))) + "' and w.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                            " left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = " + ((Application.Current.Properties["ACMP"]) as NSCompany).OID + ") " +
                                                        " where tr.Slip = '" + EscapeSqlValue(OID) + "' " +
                            "  and p.OID = tr.Product ";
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
                            t.DispatchItem = qi.GetValueString(30);
                            if (!qi.GetValueDouble(31).HasValue) t.Quantity2 = 0;
                            else t.Quantity2 = qi.GetValueDouble(31).Value;
                            if(!String.IsNullOrEmpty(t.DispatchItem))
                            {
                                t.HasDispatchItem = true;
                                if (qi.GetValueDouble(32).HasValue)
                                    t.DispatchItemQuantityString = t.Quantity2.ToString() + " / " + qi.GetValueDouble(32).Value.ToString();
                            }

                            t.BaseQuantity = ((t.Quantity * t.Unit.Denominator) / t.Unit.Numerator);


                            sqlM = "select * from EOrderSlipTransactionDiscountLine where Slip = '" + EscapeSqlValue(OID) + "' and ItemTr = '" + EscapeSqlValue(t.Oid) + "'";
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
            }
            return r;

        }
    }
}

/*
 * Builds one summary row for each current account of the active company that has visit
 * information, in Code order. For each account it runs seven aggregate queries over EProductSlip,
 * EOrderSlip and ECollection. These fill the invoice, waybill, order, cash, credit, CheckPNote and
 * payable totals. A row is kept only if the tested totals sum above zero. All of this runs in the
 * constructor, so creating the model performs every query synchronously.
 */
using mobileNSCoreLib.Db;
using System;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpDoccumentSummaryModel : rpDocumentSummaryRepository
    {
        
        public rpDoccumentSummaryModel()
            : base()
        {
            BindData();
        }

        private void BindData()
        {
            string query;
            // Accounts are limited to those that appear in EVisitInfo and to the company in
            // Properties["ACMP"]. Every later query filters on that same company.
            query = string.Format(@"select Code, Name, OID from CurrAcc cr " +
                " where cr.OID in (select vs.CurrAcc from EVisitInfo vs) " +
                "   and cr.Company = {0} " +
                " order by cr.Code " +
                " ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (IDbQuery dbnd = AppVALVIVIO.dbService.database.CreateQuery(query))
            {
                while (dbnd.Read())
                {
                    // The account OID is read once and reused as the CurrAcc filter in each
                    // per-account query.
                    int currAcc = dbnd.GetValueInt32(2).Value;
                    rpDocumentSummary model = new rpDocumentSummary
                    {
                        Code = dbnd.GetValueString(0),
                        Name = dbnd.GetValueString(1)
                    };
                    //SalesInvoice
                    model.SalesInvoice = 0;
                    // Each total starts at 0 and takes the SQL sum only when it is present and
                    // positive. sum() yields null when no slip matches, and a negative sum is also
                    // ignored.
                    using (IDbQuery dbnd2 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal) " +
                                        "from EProductSlip " +
                                        "where Type in(10) " +
                                        "and Company = {0} and CurrAcc = {1}", (Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc)))
                    {
                        if (dbnd2.Read())
                            if (dbnd2.GetValueDouble(0).HasValue)
                                if (dbnd2.GetValueDouble(0).Value > 0)
                                {
                                    model.SalesInvoice = dbnd2.GetValueDouble(0).Value;
                                }
                    }
                    //SalesWaybill
                    model.SalesWaybill = 0;
                    using (IDbQuery dbnd3 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal) " +
                                        "from EProductSlip " +
                                        "where Type in(30) " +
                                        "and Company = {0} and CurrAcc = {1}", (Application.Current.Properties["ACMP"] as NSCompany).OID,
                                        currAcc)))
                    {
                        if (dbnd3.Read())
                            if (dbnd3.GetValueDouble(0).HasValue)
                                if (dbnd3.GetValueDouble(0).Value > 0)
                                {
                                    model.SalesWaybill = dbnd3.GetValueDouble(0).Value;
                                }
                    }


                    //SalesOrder
                    model.SalesOrder = 0;
                    // Orders come from EOrderSlip rather than EProductSlip and use Type 110.
                    using (IDbQuery dbnd4 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal) " +
                                        "from EOrderSlip " +
                                        "where Type = 110 " +
                                        "and Company = {0} and CurrAcc={1}", (Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc)))
                    {
                        if (dbnd4.Read())
                            if (dbnd4.GetValueDouble(0).HasValue)
                                if (dbnd4.GetValueDouble(0).Value > 0)
                                {
                                    model.SalesOrder = dbnd4.GetValueDouble(0).Value;
                                }
                    }


                    //Cash

                    model.Cash = 0; model.Credit = 0; model.CheckPNote = 0;
                    // Cash, Credit and CheckPNote are zeroed together because they are accumulated
                    // with += from two sources. Type 10 slips with PaymentMethod 0 seed Cash, and
                    // then collections add to all three.
                    using (IDbQuery dbnd5 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal) " +
                                        "from EProductSlip where Type in(10) " +
                                        "and Company = {0} " +
                                        "and PaymentMethod = 0 " +
                                        "and CurrAcc ={1}", (Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc)))
                    {
                        if (dbnd5.Read())
                            if (dbnd5.GetValueDouble(0).HasValue)
                                if (dbnd5.GetValueDouble(0).Value > 0)
                                {
                                    model.Cash += dbnd5.GetValueDouble(0).Value;
                                }
                    }

                    // Collections are grouped by CType and converted with Amount*ExRate. CType 0
                    // adds to Cash, 1 to Credit, and both 2 and 3 to CheckPNote; any other CType
                    // or a null CType is ignored. A collection of 100 at rate 1.5 adds 150.
                    using (IDbQuery dbnd6 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select CType, sum(Amount*ExRate), Count(*) " +
                                        "from ECollection where Company = {0} and CurrAcc = {1} " +
                                        "group by CType", (Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc)))
                    {
                        while (dbnd6.Read())
                        {

                            if (dbnd6.GetValueInt32(0).HasValue)
                            {
                                if (dbnd6.GetValueInt32(0).Value == 0)
                                {
                                    model.Cash += dbnd6.GetValueDouble(1).Value;
                                }
                                else if (dbnd6.GetValueInt32(0).Value == 1)
                                {
                                    model.Credit += dbnd6.GetValueDouble(1).Value;
                                }
                                else if (dbnd6.GetValueInt32(0).Value == 2)
                                {
                                    model.CheckPNote += dbnd6.GetValueDouble(1).Value;
                                }
                                else if (dbnd6.GetValueInt32(0).Value == 3)
                                {
                                    model.CheckPNote += dbnd6.GetValueDouble(1).Value;
                                }
                            }
                        }
                    }
                    //PayableInvoice
                    model.PayableInvoice = 0;
                    // PayableInvoice is the positive total of Type 10 slips with a non-zero
                    // PaymentMethod, reduced by the Type 12 total below. With 100 of such invoices
                    // and 30 of Type 12, it is 70. With no such invoices it can become -30.
                    using (IDbQuery dbnd7 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal) " +
                                        "from EProductSlip where Type in(10) " +
                                        "and Company = {0} " +
                                        "and PaymentMethod <> 0 " +
                                        "and CurrAcc ={1}", (Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc)))
                    {
                        if (dbnd7.Read())
                            if (dbnd7.GetValueDouble(0).HasValue)
                                if (dbnd7.GetValueDouble(0).Value > 0)
                                {
                                    model.PayableInvoice = dbnd7.GetValueDouble(0).Value;
                                }
                    }

                    using (IDbQuery dbnd8 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal) " +
                                                                    "from EProductSlip " +
                                                                    "where Type in(12) " +
                                                                    "and Company = {0} " +
                                                                    "and CurrAcc={1}", (Application.Current.Properties["ACMP"] as NSCompany).OID,
                                                                    currAcc)))
                    {
                        if (dbnd8.Read())
                            if (dbnd8.GetValueDouble(0).HasValue)
                                if (dbnd8.GetValueDouble(0).Value > 0)
                                {
                                    model.PayableInvoice -= dbnd8.GetValueDouble(0).Value;
                                }
                    }
                    // SalesInvoice is not part of this test, and a negative PayableInvoice can
                    // offset other totals. Cash 20 with PayableInvoice -30 sums to -10, so the
                    // account is left out.
                    if (model.Cash + model.CheckPNote + model.Credit + model.PayableInvoice + model.SalesOrder + model.SalesWaybill > 0)
                    {
                        Data.Add(model);
                    }
                }
            }
        }
    }
}

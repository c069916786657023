using System;
using System.ComponentModel;
using mobileNSCoreLib.Db;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    // the sales orders taken in the field, one row an order (the order-level twin of rpSalesSummaryModel)
    public class rpOrderSummaryModel
    {
        private readonly BindingList<rpSalesSummary> data = new BindingList<rpSalesSummary>();

        public BindingList<rpSalesSummary> Data
        {
            get { return data; }
        }

        public rpOrderSummaryModel()
        {
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery($@"select col.RDate, col.DueDate, col.GrandTotal, col.NetTotal, col.GrossTotal, col.VATTotal, cr.Code, cr.Name, col.Descp1, col.Descp2, sp.Name, sp2.Name, prj.Name, shp.Code, shp.Name, col.OID
   from EOrderSlip col
     left join SpecCode sp on (sp.OID = col.SpecCode1)
     left join SpecCode sp2 on (sp2.OID = col.SpecCode2)
     left join ProjectCode prj on (prj.OID = col.ProjectCode)
     left join CurrAcc shp on (shp.OID = col.ShipTo)
  , CurrAcc cr
  where cr.OID = col.CurrAcc
    and col.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID}
    and col.IsCanceled = 0
  order by col.RDate"))
            {
                while (dr.Read())
                {
                    Data.Add(new rpSalesSummary
                    {
                        ActualDate = Convert.ToDateTime(dr.GetValueDateTime(0)),
                        DueDate = dr.GetValueDateTime(1),
                        GrandTotal = Convert.ToDouble(dr.GetValueDouble(2)),
                        NetTotal = Convert.ToDouble(dr.GetValueDouble(3)),
                        GrossTotal = Convert.ToDouble(dr.GetValueDouble(4)),
                        VATTotal = Convert.ToDouble(dr.GetValueDouble(5)),
                        CurrAccName = $"{dr.GetValueString(6)},{dr.GetValueString(7)}",
                        Descp1 = dr.GetValueString(8),
                        Descp2 = dr.GetValueString(9),
                        SpecCode1 = dr.GetValueString(10),
                        SpecCode2 = dr.GetValueString(11),
                        ProjectCode = dr.GetValueString(12),
                        ShipTo = $"{dr.GetValueString(13)},{dr.GetValueString(14)}",
                        OID = dr.GetValueString(15)
                    });
                }
            }
        }
    }
}

/*
 * Loads sales slip summaries for the active company from the local database into a bindable list.
 * Building rpSalesSummaryModel runs one query and adds one rpSalesSummary per row to the list
 * owned by the abstract repository base. The list is filled only once, at construction. Later
 * database changes are not seen unless a new model is built.
 */
using System;
using System.ComponentModel;

using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;

using Newtonsoft.Json;


using mobileNSCoreLib.Db;

using mobileNSCoreLib.PrintObject;

namespace teltaRia.Core.Objects
{
    public class rpSalesSummary : ModelObject
    {
        public string OID { get; set; }
        public DateTime ActualDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string CurrAccName { get; set; }
        public double GrandTotal { get; set; }
        public double NetTotal { get; set; }
        public double GrossTotal { get; set; }
        public double VATTotal { get; set; }

        public string Descp1 { get; set; }
        public string Descp2 { get; set; }
        public string SpecCode1 { get; set; }
        public string SpecCode2 { get; set; }
        public string ProjectCode { get; set; }
        public string ShipTo { get; set; }

        public rpSalesSummary()
        {


        }

    }

    public abstract class rpSalesSummaryRepository
    {
        /// <summary>
        /// The reference never changes. BindingList raises change events, so bound views follow any
        /// Add made by subclasses.
        /// </summary>
        private readonly BindingList<rpSalesSummary> data;

        public rpSalesSummaryRepository()
        {

            this.data = new BindingList<rpSalesSummary>();
        }

        public BindingList<rpSalesSummary> Data => this.data;
    }


    public class rpSalesSummaryModel : rpSalesSummaryRepository
    {
        public rpSalesSummaryModel()
        {
            // The application property "ACMP" must already hold an NSCompany. Otherwise the
            // as-cast in the query text yields null and reading its OID throws.
            BindData();
        }


        private void BindData()
        {
            // Canceled slips are excluded and rows come in ascending RDate order. Special codes,
            // project and ship-to are left joins, so slips lacking them still appear. A slip whose
            // CurrAcc matches no account row is dropped.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery($@"select col.RDate, col.DueDate, col.GrandTotal, col.NetTotal, col.GrossTotal, col.VATTotal, cr.Code, cr.Name, col.Descp1, col.Descp2, sp.Name, sp2.Name, prj.Name, shp.Code, shp.Name, col.OID
   from EProductSlip col
     left join SpecCode sp on (sp.OID = col.SpecCode1)
     left join SpecCode sp2 on (sp2.OID = col.SpecCode2)
     left join ProjectCode prj on (prj.OID = col.ProjectCode)
     left join CurrAcc shp on (shp.OID = col.ShipTo)
  , CurrAcc cr
  where cr.OID = col.CurrAcc
    and col.Company = { (Application.Current.Properties["ACMP"] as NSCompany).OID }
    and col.IsCanceled = 0
    and col.Type in (10,30)
  order by col.RDate 
") )
            {


                while (dr.Read())
                {
                    // Fields are read by column position, so any change to the select list must be
                    // mirrored here. Code and name are joined with a comma, for example "C01,Main
                    // Store".
                    rpSalesSummary item = new rpSalesSummary
                    {
                        ActualDate = Convert.ToDateTime(dr.GetValueDateTime(0)),
                        DueDate = dr.GetValueDateTime(1),
                        GrandTotal = Convert.ToDouble(dr.GetValueDouble(2)),
                        NetTotal = Convert.ToDouble(dr.GetValueDouble(3)),
                        GrossTotal = Convert.ToDouble(dr.GetValueDouble(4)),
                        VATTotal = Convert.ToDouble(dr.GetValueDouble(5)),
                        CurrAccName = $"{Convert.ToString(dr.GetValueString(6))},{Convert.ToString(dr.GetValueString(7))}",
                        Descp1 = dr.GetValueString(8),
                        Descp2 = dr.GetValueString(9),
                        SpecCode1 = dr.GetValueString(10),
                        SpecCode2 = dr.GetValueString(11),
                        ProjectCode = dr.GetValueString(12),
                        ShipTo = $"{Convert.ToString(dr.GetValueString(13))},{Convert.ToString(dr.GetValueString(14))}",
                        OID = dr.GetValueString(15)


                    };

                    // Rows are appended in the query's date order.
                    this.Data.Add(item);
                }
            }
        }
    }

}

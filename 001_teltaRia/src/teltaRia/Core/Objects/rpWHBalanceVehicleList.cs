/*
 * Lists the stock of the default warehouse, whose code comes from parameter PRM_DEFWH, adjusted
 * for product slips not yet sent. The model's constructor runs BindData, which runs one query and
 * adds an rpWHBalanceList per row to the inherited Data list. The columns and row mapping match
 * the plain warehouse list; only the quantity formula and the warehouse filter differ.
 */
using mobileNSCoreLib;
using teltaRia.Core.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpWHBalanceVehicleList:ModelObject
    {
        public String Code
        {
            get;
            set;
        }
        public String Name
        {
            get;
            set;
        }
        public double Quantity
        {
            get;
            set;
        }
        public String Unit
        {
            get;
            set;
        }
        public String Category
        {
            get;
            set;
        }
        public String AddGroup1
        {
            get;
            set;
        }
        public String AddGroup2
        {
            get;
            set;
        }
        public String Warehouse
        {
            get;
            set;
        }
        public String Barcode
        {
            get;
            set;
        }
    }
    public abstract class rpWHBalanceVehicleListRepository
    {
        private readonly BindingList<rpWHBalanceList> data;
        public rpWHBalanceVehicleListRepository()
        {
            data = new BindingList<rpWHBalanceList>();
        }
        public BindingList<rpWHBalanceList> Data
        {
            get { return data; }
        }
    }
    public class rpWHBalanceVehicleListModel : rpWHBalanceListRepository
    {
        public rpWHBalanceVehicleListModel()
        {
            BindData();
        }
        private void BindData()
        {
            // No product-list filters apply here; addStr stays empty and leaves the query text
            // unchanged.
            String addStr = "";
            // Quantity is the balance plus unsent, non-cancelled slips of types 11 and 31, minus
            // those of types 10 and 30, all in base quantity. The total is then multiplied by
            // Numerator and divided by Denominator for the sales unit. Example: balance 10,
            // pending 11/31 slips 5 and pending 10/30 slips 3 give 12, which is 2 with Numerator 1
            // and Denominator 6. A null balance counts as 0. Single quotes in the warehouse code
            // are doubled before it goes into the literal.
            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select p.Code, p.Name,  ( ( (ifnull(pr.Amount,0)   + (select ifnull(sum(tr.BaseQuantity),0) from EProductSlipTransaction tr, EProductSlip fs where tr.Slip = fs.OID and fs.[Type] in (11, 31) and tr.Company = {0} and tr.Product = p.OID and fs.IsSend = 0 and fs.IsCanceled=0) )  - (select ifnull(sum(tr.BaseQuantity),0) from EProductSlipTransaction tr, EProductSlip fs where tr.Slip = fs.OID and fs.[Type] in (10, 30) and tr.Company = {0} and tr.Product = p.OID and fs.IsSend = 0 and fs.IsCanceled=0) )  * u.Numerator) / u.Denominator as Amount, u.Name, cat.[Code], cat.[Name], ag.[Code], ag.[Name], ag2.[Code], ag2.[Name], w.Name,  (select br.Barcode from ProductBar br where br.Product = p.OID  LIMIT 1)  as Barcode
  from WHBalance pr, Product p
    left join ProductCategory cat on (cat.OID = p.Category)
    left join ProductAddGrp ag on (ag.OID = p.AddGrp1)
    left join ProductAddGrp ag2 on (ag2.OID = p.AddGrp2)
  , ProductUnit u, ProductExtra exr, Warehouse w
  where p.OID = pr.Product
    and exr.Product = p.OID
    and exr.Company = {0}
    and u.OID = IFNULL(exr.SalesUnit, p.SalesUnit)
    and w.OID = pr.Warehouse
    and w.Code = '{1}'
    and (pr.Company = {0} or pr.Company is null) " + addStr + @"
  order by p.Code, p.Name, w.Name ", (Application.Current.Properties["ACMP"] as NSCompany).OID, Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH)).Replace("'", "''"))))

            {
                while (dr.Read())
                {
                    // Only WHBalance rows of the default warehouse appear, so a product with
                    // pending slips but no balance row there is not listed.
                    Data.Add(new rpWHBalanceList()
                    {
                        Code = dr.GetValueString(0),
                        Name = dr.GetValueString(1),
                        Quantity = dr.GetValueDouble(2).Value,
                        Unit = dr.GetValueString(3),
                        Category = Convert.ToString(dr.GetValueString(4)) + ", " + Convert.ToString(dr.GetValueString(5)),
                        AddGroup1 = Convert.ToString(dr.GetValueString(6)) + ", " + Convert.ToString(dr.GetValueString(7)),
                        AddGroup2 = Convert.ToString(dr.GetValueString(8)) + ", " + Convert.ToString(dr.GetValueString(9)),
                        Warehouse = dr.GetValueString(10),
                        Barcode = dr.GetValueString(11)
                    });

                }
            }
        }
    }
}

/*
 * Lists the warehouse stock of the active company, one row per WHBalance record, with the quantity
 * converted into the product's sales unit. The model's constructor runs BindData. BindData builds
 * optional product-list filters, runs one query and adds an rpWHBalanceList per row to Data,
 * ordered by product and warehouse.
 */
using mobileNSCoreLib;
using teltaRia.Core.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpWHBalanceList:ModelObject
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
    /// <summary>
    /// Holds the list created empty in the constructor; the derived model fills it during its own
    /// construction, so Data is ready once the model exists.
    /// </summary>
    public abstract class rpWHBalanceListRepository
    {
        private readonly BindingList<rpWHBalanceList> data;
        public rpWHBalanceListRepository()
        {
            data = new BindingList<rpWHBalanceList>();
        }
        public BindingList<rpWHBalanceList> Data
        {
            get { return data; }
        }
    }
    public class rpWHBalanceListModel : rpWHBalanceListRepository
    {
        public rpWHBalanceListModel()
        {
            BindData();
        }
        private void BindData()
        {
            // Each of the two filters is added when its service check returns true, and each looks
            // only at product lists with no PrdListCurrAccs rows. Type 0 lists must contain the
            // product and type 1 lists must not. The {0} in the text becomes the company OID in
            // string.Format.
            String addStr = "";
            
            if (AppVALVIVIO.odService.IsNoCurrAccPLPInExists())
            {
                addStr += " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.[Type] = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pl.PrdList )    ) ";
            }
            if (AppVALVIVIO.odService.IsNoCurrAccPLPOutExists())
            {
                addStr += " and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.[Type] = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pl.PrdList )    ) ";
            }
            // The sales unit is ProductExtra.SalesUnit for this company, falling back to
            // Product.SalesUnit. ProductExtra is an inner join, so a product without an extra row
            // for the company is left out. Amount * Numerator / Denominator converts the stored
            // amount: 24 with Numerator 1 and Denominator 12 gives 2. The barcode subquery has no
            // ORDER BY, so which barcode a product with several shows is not fixed.
            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select p.Code, p.Name,  (pr.Amount * u.Numerator) / u.Denominator as Amount, u.Name, cat.[Code], cat.[Name], ag.[Code], ag.[Name], ag2.[Code], ag2.[Name], w.Name,  (select br.Barcode from ProductBar br where br.Product = p.OID  LIMIT 1)  as Barcode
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
    and (pr.Company = {0} or pr.Company is null) " + addStr + @"
  order by p.Code, p.Name, w.Name ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (dr.Read())
                {
                    // Category and group texts read "code, name"; a product without a category
                    // gets ", ".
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

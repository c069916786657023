/*
 * Lists serial-numbered stock balances of the active company. The model's constructor runs
 * BindData, which sums SRBalance amounts per product, category, additional groups, warehouse and
 * serial number, optionally restricted by product lists. It then adds one rpSRBalanceList per
 * group to Data, ordered by product and warehouse.
 */
using mobileNSCoreLib;
using teltaRia.Core.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpSRBalanceList:ModelObject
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
        public String SerialNo
        {
            get;
            set;
        }
        public double Quantity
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
    }
    /// <summary>
    /// Holds the list created empty in the constructor; the derived model fills it during its own
    /// construction.
    /// </summary>
    public abstract class rpSRBalanceListRepository
    {
        private readonly BindingList<rpSRBalanceList> data;
        public rpSRBalanceListRepository()
        {
            data = new BindingList<rpSRBalanceList>();
        }
        public BindingList<rpSRBalanceList> Data
        {
            get { return data; }
        }
    }
    public class rpSRBalanceListModel : rpSRBalanceListRepository
    {
        public rpSRBalanceListModel()
        {
            BindData();
        }
        private void BindData()
        {
            // Each of the two filters is added when its service check returns true, and each looks
            // only at product lists with no PrdListCurrAccs rows. Type 0 lists must contain the
            // product and type 1 lists must not. The {0} in the text is replaced with the company
            // OID by string.Format.
            String addStr = "";
            
            if (AppVALVIVIO.odService.IsNoCurrAccPLPInExists())
            {
                addStr += " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.[Type] = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pl.PrdList )    ) ";
            }
            if (AppVALVIVIO.odService.IsNoCurrAccPLPOutExists())
            {
                addStr += " and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.[Type] = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pl.PrdList )    ) ";
            }
            // Rows of another company are excluded, while rows with no company are kept. Category
            // and groups are left joins, so a product without them still appears, with ", " as the
            // text.
            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select p.Code, p.Name,  SUM(pr.Amount) as Amount,  cat.[Code], cat.[Name], ag.[Code], ag.[Name], ag2.[Code], ag2.[Name], w.Name, pr.SerialNo
  from SRBalance pr, Product p
    left join ProductCategory cat on (cat.OID = p.Category)
    left join ProductAddGrp ag on (ag.OID = p.AddGrp1)
    left join ProductAddGrp ag2 on (ag2.OID = p.AddGrp2)
  , Warehouse w
  where p.OID = pr.Product
    and w.OID = pr.Warehouse
    and (pr.Company = {0} or pr.Company is null) " + addStr + @"
  group by p.Code, p.Name,  cat.[Code], cat.[Name], ag.[Code], ag.[Name], ag2.[Code], ag2.[Name], w.Name, pr.SerialNo
  order by p.Code, p.Name, w.Name ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (dr.Read())
                {
                    // Code is left unset here; the product code and name are joined into Name,
                    // e.g. "P01,Bolt".
                    Data.Add(new rpSRBalanceList()
                    {
                        Name = dr.GetValueString(0) + "," + dr.GetValueString(1),
                        Quantity = dr.GetValueDouble(2).Value,
                        Category = Convert.ToString(dr.GetValueString(3)) + ", " + Convert.ToString(dr.GetValueString(4)),
                        AddGroup1 = Convert.ToString(dr.GetValueString(5)) + ", " + Convert.ToString(dr.GetValueString(6)),
                        AddGroup2 = Convert.ToString(dr.GetValueString(7)) + ", " + Convert.ToString(dr.GetValueString(8)),
                        Warehouse = dr.GetValueString(9),
                        SerialNo = dr.GetValueString(10)

                    });

                }
            }
        }
    }
}

/*
 * Loads a price list for the active company: every product price joined with its unit, the
 * product's base unit, category and two additional groups, plus one barcode. Two optional filters
 * are added to the SQL, each only when an odService check returns true, and the rows are mapped to
 * rpPriceList objects in the constructor. VAT-inclusive and base-unit prices are derived from each
 * price row.
 */
using System;
using System.ComponentModel;

using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;

using Newtonsoft.Json;


using mobileNSCoreLib.Db;

using mobileNSCoreLib.PrintObject;
using mobileNSCoreLib.FastReport.DataObjects;

namespace teltaRia.Core.Objects
{
    /// <summary>
    /// One row per ProductPrice record, so a product priced in several units appears once per unit.
    /// </summary>
    public class rpPriceList : ModelObject
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public double Price { get; set; }
        public double VATPrice { get; set; }

        public string Unit { get; set; }
        public string BaseUnit { get; set; }
        public double BasePrice { get; set; }

        public string Category { get; set; }
        public string AddGroup1 { get; set; }
        public string AddGroup2 { get; set; }
        public string Barcode { get; set; }

        /// <summary>
        /// Holds the price unit's Denominator, which the query also uses to compute BasePrice.
        /// </summary>
        public double Denoninator { get; set; }


        public rpPriceList()
        {


        }

    }

    /// <summary>
    /// Supplies the single BindingList that rpPriceListModel fills when it is constructed.
    /// </summary>
    public abstract class rpPriceListRepository
    {
        private readonly BindingList<rpPriceList> data;

        public rpPriceListRepository()
        {
           
            this.data = new BindingList<rpPriceList>();
        }

        public BindingList<rpPriceList> Data => this.data;
    }


    public class rpPriceListModel : rpPriceListRepository
    {
        public rpPriceListModel()
        {
            BindData();
        }

   
        /// <summary>
        /// Builds the optional WHERE fragments first, then runs one query and maps its rows.
        /// Products of the active company and products with a null Company are both included.
        /// </summary>
        private void BindData()
        {
            // Starts empty so the query is unchanged when neither check returns true; each
            // appended fragment begins with " and" and is placed straight after the company
            // condition.
            var str = "";
            // Keeps only products listed in some Type 0 PrdList of this company or of no company,
            // and only lists that have no PrdListCurrAccs rows.
            if (AppVALVIVIO.odService.IsNoCurrAccPLPInExists())
            {
                str += $" and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID}) and pld.Type = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pl.PrdList )    ) ";

            }

            // Removes products that appear in such a Type 1 list, using the same company and
            // PrdListCurrAccs conditions as the fragment above.
            if (AppVALVIVIO.odService.IsNoCurrAccPLPOutExists())
            {
                str += $" and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID}) and pld.Type = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pl.PrdList )    ) ";

            }




            // The left joins keep products without a category or group. The barcode subquery has
            // no ORDER BY, so which barcode comes back is not fixed. BasePrice is Price *
            // Denominator / Numerator, e.g. 10 * 12 / 1 = 120.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery($@"select p.Code, p.Name, pr.Price, u.Name, cat.Code, cat.Name, ag.Code, ag.Name, ag2.Code, ag2.Name, 
 (select br.Barcode from ProductBar br where br.Product = p.OID  LIMIT 1)  as Barcode,
 bu.Name as BaseUnit, (pr.Price * u.Denominator) / u.Numerator as BasePrice, u.Denominator, p.SalesVATRate
  from ProductPrice pr, Product p
    left join ProductCategory cat on (cat.OID = p.Category)
    left join ProductAddGrp ag on (ag.OID = p.AddGrp1)
    left join ProductAddGrp ag2 on (ag2.OID = p.AddGrp2)
  , ProductUnit u, ProductUnit bu
  where p.OID = pr.Product
    and u.OID = pr.Unit
    and bu.OID = p.BaseUnit
    and (p.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} or p.Company is null) {str} order by p.Code, p.Name
") )
            {


                while (dr.Read())
                {
                    // VATPrice adds SalesVATRate percent to the price, e.g. 10 at rate 18 gives 10
                    // * 18 / 100 + 10 = 11.8. Category and the groups are joined as "code, name",
                    // so a missing one shows as ", ".
                    rpPriceList item = new rpPriceList
                    {
                        Code = dr.GetValueString(0),
                        Name = dr.GetValueString(1),
                        Price = (double)dr.GetValueDouble(2),
                        VATPrice = ((double)dr.GetValueDouble(2) * (double)dr.GetValueDouble(14)) / 100 + (double)dr.GetValueDouble(2),
                        Unit = dr.GetValueString(3),
                        Category = $"{Convert.ToString(dr.GetValueString(4))}, {Convert.ToString(dr.GetValueString(5))}",
                        AddGroup1 = $"{Convert.ToString(dr.GetValueString(6))}, {Convert.ToString(dr.GetValueString(7))}",
                        AddGroup2 = $"{Convert.ToString(dr.GetValueString(8))}, {Convert.ToString(dr.GetValueString(9))}",
                        Barcode = dr.GetValueString(10),
                        BaseUnit = dr.GetValueString(11),
                        BasePrice = (double)dr.GetValueDouble(12),
                        Denoninator = (double)dr.GetValueDouble(13)


                    };

                    this.Data.Add(item);
                }

            }


        }

    
    }

}

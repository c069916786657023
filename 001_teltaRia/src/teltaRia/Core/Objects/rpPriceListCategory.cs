/*
 * Loads the price list of the active company, one row per product price. Each row has its unit,
 * category and additional groups as "code, name" text, a barcode, a VAT-inclusive price and a
 * price per base unit. The constructor runs BindData, which builds optional product-list filters
 * from three application properties, runs one query and adds each resulting row to the inherited
 * Data list.
 */
using mobileNSCoreLib;
using teltaRia.Core.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpPriceListCategoryModel : rpPriceListRepository
    {
        public rpPriceListCategoryModel()
        {
            BindData();
        }
        private void BindData()
        {
            // Each filter is added only when its property text is not empty. The text is placed
            // inside IN (...), so it must be a list of PrdList OIDs in SQL form, and all three
            // keys must exist in Application.Current.Properties. The {0} inside addStr is replaced
            // with the company OID by the later string.Format call.
            string addStr = string.Empty;

            if (Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
            {
                // Include filter: the product must be in one of the given lists of type 0.
                addStr += " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.[Type] = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Application.Current.Properties["CurrAccInPrdList"].ToString() + ") ) ";
            }

            if (Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
            {
                // Exclude filter: the product must not be in any of the given lists of type 1.
                addStr += " and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.[Type] = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Application.Current.Properties["CurrAccOutPrdList"].ToString() + ") ) ";
            }

            if (Application.Current.Properties["CurrAccCatPrdList"].ToString() != "")
            {
                // Category filter: the product must be in one of the given lists, whatever their
                // type.
                addStr += " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Application.Current.Properties["CurrAccCatPrdList"].ToString() + ") ) ";
            }


            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select p.Code, p.Name, pr.Price, u.Name, cat.[Code], cat.[Name], ag.[Code], ag.[Name], ag2.[Code], ag2.[Name],  (select br.Barcode from ProductBar br where br.Product = p.OID  LIMIT 1)  as Barcode, bu.Name as BaseUnit, (pr.Price * u.Denominator) / u.Numerator as BasePrice, u.Denominator, p.SalesVATRate
  from ProductPrice pr, Product p
    left join ProductCategory cat on (cat.OID = p.Category)
    left join ProductAddGrp ag on (ag.OID = p.AddGrp1)
    left join ProductAddGrp ag2 on (ag2.OID = p.AddGrp2)
  , ProductUnit u, ProductUnit bu
  where p.OID = pr.Product
    and u.OID = pr.Unit
    and bu.OID = p.BaseUnit
    and (p.Company = {0} or p.Company is null) " + addStr + @"
  order by p.Code, p.Name ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (dr.Read())
                {
                    // VATPrice adds the sales VAT rate as a percentage, so price 100 at rate 18
                    // gives 118. BasePrice is Price * Denominator / Numerator from the query;
                    // price 24 with Denominator 1 and Numerator 12 gives 2. The price, VAT rate
                    // and denominator are read with .Value, so rows must have them.
                    Data.Add(new rpPriceList()
                    {
                        Code = dr.GetValueString(0),
                        Name = dr.GetValueString(1),
                        Price = dr.GetValueDouble(2).Value,
                        VATPrice = dr.GetValueDouble(2).Value + (dr.GetValueDouble(2).Value * dr.GetValueDouble(14).Value / 100),
                        Unit = dr.GetValueString(3),
                        Category = Convert.ToString(dr.GetValueString(4)) + ", " + Convert.ToString(dr.GetValueString(5)),
                        AddGroup1 = Convert.ToString(dr.GetValueString(6)) + ", " + Convert.ToString(dr.GetValueString(7)),
                        AddGroup2 = Convert.ToString(dr.GetValueString(8)) + ", " + Convert.ToString(dr.GetValueString(9)),
                        Barcode = dr.GetValueString(10),
                        BaseUnit = dr.GetValueString(11),
                        BasePrice = dr.GetValueDouble(12).Value,
                        Denoninator = dr.GetValueDouble(13).Value
                    });

                }
            }
        }
     }

}

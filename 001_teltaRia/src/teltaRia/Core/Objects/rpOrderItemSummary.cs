/*
 * Builds per-product quantity and amount summaries for the active company, one list from order
 * slips and one from product slips. Each model runs its aggregate query in its constructor and
 * appends the rows to the BindingList created by its abstract base, so a new model is already
 * filled when construction returns. Both queries read the company OID from
 * Application.Current.Properties["ACMP"], skip canceled slips and convert quantities into each
 * product's sales unit before summing.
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
    /// <summary>
    /// One summary row per product and unit; the models fill every property except OID, which the
    /// queries do not select and so stays null.
    /// </summary>
    public class rpOrderItemSummary : ModelObject
    {
        public string OID { get; set; }
        public double GrandTotal { get; set; }
        public double NetTotal { get; set; }
        public double GrossTotal { get; set; }
        public double VATTotal { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public double Quantity { get; set; }
        public string UnitName { get; set; }
        public rpOrderItemSummary()
        { }

    }

    /// <summary>
    /// Holds the list that rpOrderItemSummaryModel fills; the readonly field keeps one list
    /// instance for the object's lifetime, so bindings made to Data never need to be re-attached.
    /// </summary>
    public abstract class rpOrderItemSummaryRepository
    {
        private readonly BindingList<rpOrderItemSummary> data;

        public rpOrderItemSummaryRepository()
        {

            this.data = new BindingList<rpOrderItemSummary>();
        }

        public BindingList<rpOrderItemSummary> Data => this.data;
    }


    /// <summary>
    /// Summarizes order slip lines; the data is loaded once in the constructor, so a fresh instance
    /// is needed to see later changes.
    /// </summary>
    public class rpOrderItemSummaryModel : rpOrderItemSummaryRepository
    {
        public rpOrderItemSummaryModel()
        {
            BindData();

        }


        /// <summary>
        /// Requires an NSCompany stored under "ACMP", since its OID is read twice while the SQL
        /// text is built. The inner join on ProductExtra for the same company drops products that
        /// have no extra row for that company.
        /// </summary>
        private void BindData()
        {
            // Each line's quantity becomes BaseQuantity / Denominator * Numerator of the chosen
            // unit, e.g. 24 / 12 * 1 = 2. The unit is the company's ProductExtra.SalesUnit, or
            // Product.SalesUnit when that is null. Grouping by code, name and unit name gives one
            // row per product and unit.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery($@"
                select p.Code, p.Name,  pu.Name, sum( (itm.BaseQuantity / pu.Denominator) * pu.Numerator ), sum(itm.GrandTotal), sum(itm.NetTotal), sum(itm.GrossTotal), sum(itm.VATTotal)
                 from EOrderSlipTransaction itm, EOrderSlip col, Product p, ProductUnit pu,  ProductExtra exr
                 where col.OID = itm.Slip  
                   and col.Company = { (Application.Current.Properties["ACMP"] as NSCompany).OID } 
                   and col.IsCanceled = 0 
                   and p.OID = itm.Product
                   and exr.Product = p.OID 
                   and exr.Company = { (Application.Current.Properties["ACMP"] as NSCompany).OID } 
                   and pu.OID = IFNULL(exr.SalesUnit, p.SalesUnit) 

                 group by p.Code, p.Name, pu.Name
                ") )
            {


                // Column 2 is the unit name and column 3 the summed quantity, so the reads are not
                // in column order.
                while (dr.Read())
                {
                    rpOrderItemSummary item = new rpOrderItemSummary
                    {
                        ProductCode = dr.GetValueString(0),
                        ProductName = dr.GetValueString(1),
                        Quantity = dr.GetValueDouble(3).Value,
                        UnitName = dr.GetValueString(2),
                        GrandTotal = Convert.ToDouble(dr.GetValueDouble(4)),
                        NetTotal = Convert.ToDouble(dr.GetValueDouble(5)),
                        GrossTotal = Convert.ToDouble(dr.GetValueDouble(6)),
                        VATTotal = Convert.ToDouble(dr.GetValueDouble(7))

                    };

                    this.Data.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Same list holder as rpOrderItemSummaryRepository, kept separate for the product slip
    /// summary; it still stores rpOrderItemSummary rows.
    /// </summary>
    public abstract class rpSalesItemSummaryRepository
    {
        private readonly BindingList<rpOrderItemSummary> data;

        public rpSalesItemSummaryRepository()
        {

            this.data = new BindingList<rpOrderItemSummary>();
        }

        public BindingList<rpOrderItemSummary> Data => this.data;
    }


    /// <summary>
    /// Builds the same summary as rpOrderItemSummaryModel but from product slip tables, limited to
    /// slip Type values 10 and 30.
    /// </summary>
    public class rpSalesItemSummaryModel : rpSalesItemSummaryRepository
    {
        public rpSalesItemSummaryModel()
        {
            BindData();

        }


        private void BindData()
        {
            // Identical to the order query except for the table names and the extra col.Type
            // filter, so a change to the unit conversion or grouping must be made in both.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery($@"
                select p.Code, p.Name,  pu.Name, sum( (itm.BaseQuantity / pu.Denominator) * pu.Numerator ), sum(itm.GrandTotal), sum(itm.NetTotal), sum(itm.GrossTotal), sum(itm.VATTotal)
                 from EProductSlipTransaction itm, EProductSlip col, Product p, ProductUnit pu,  ProductExtra exr
                 where col.OID = itm.Slip  
                   and col.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} 
                   and col.IsCanceled = 0 
                   and p.OID = itm.Product
                   and exr.Product = p.OID 
                   and exr.Company = { (Application.Current.Properties["ACMP"] as NSCompany).OID } 
                   and col.Type in (10,30)
                   and pu.OID = IFNULL(exr.SalesUnit, p.SalesUnit) 

                 group by p.Code, p.Name, pu.Name
                ") )
            {


                while (dr.Read())
                {
                    rpOrderItemSummary item = new rpOrderItemSummary
                    {
                        ProductCode = dr.GetValueString(0),
                        ProductName = dr.GetValueString(1),
                        Quantity = dr.GetValueDouble(3).Value,
                        UnitName = dr.GetValueString(2),
                        GrandTotal = Convert.ToDouble(dr.GetValueDouble(4)),
                        NetTotal = Convert.ToDouble(dr.GetValueDouble(5)),
                        GrossTotal = Convert.ToDouble(dr.GetValueDouble(6)),
                        VATTotal = Convert.ToDouble(dr.GetValueDouble(7))

                    };

                    this.Data.Add(item);
                }
            }
        }
    }
}

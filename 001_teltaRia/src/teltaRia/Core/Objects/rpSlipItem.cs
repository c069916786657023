/*
 * Produces printable line items for one slip, with up to ten discount rates per line. The model is
 * filled either from an NSProductSlip already in memory or from the database, given a slip OID and
 * a table prefix. The database path loads the lines with one query and then runs a second query
 * per line to read its discount rates. In both paths, net and VAT-inclusive unit prices are the
 * line totals divided by quantity.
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
    /// Dis1 to Dis10 hold discount rates in priority order; unused slots keep their default of 0.
    /// </summary>
    public class rpSlipItem : ModelObject
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public double Quantity { get; set; }
        public string Unit { get; set; }
        public double UnitPrice { get; set; }
        public double NetPrice { get; set; }
        public double NetVATPrice { get; set; }
        public double Dis1 { get; set; }
        public double Dis2 { get; set; }
        public double Dis3 { get; set; }
        public double Dis4 { get; set; }
        public double Dis5 { get; set; }
        public double Dis6 { get; set; }
        public double Dis7 { get; set; }
        public double Dis8 { get; set; }
        public double Dis9 { get; set; }
        public double Dis10 { get; set; }
        public double GrossTotal { get; set; }
        public double NetTotal { get; set; }
        public double DiscountTotal { get; set; }
        public double VATTotal { get; set; }
        public double GrandTotal { get; set; }

        public string Wr { get; set; }
        public int? DueDay { get; set; }

        /// <summary>
        /// Only filled from an NSProductSlip; the database path leaves Index at 0 and Barcode null.
        /// </summary>
        public int Index { get; set; }
        public string Barcode { get; set; }

        public rpSlipItem()
        {


        }

    }

    /// <summary>
    /// Supplies the BindingList that both rpSlipItemModel constructors fill.
    /// </summary>
    public abstract class rpSlipItemRepository
    {
        private readonly BindingList<rpSlipItem> data;

        public rpSlipItemRepository()
        {
           
            this.data = new BindingList<rpSlipItem>();
        }

        public BindingList<rpSlipItem> Data => this.data;
    }


    public class rpSlipItemModel : rpSlipItemRepository
    {
        /// <summary>
        /// tablePrefix is placed in front of "Transaction" and "TransactionDiscountLine" to form
        /// table names, e.g. "EProductSlip" gives EProductSlipTransaction, so the same code can
        /// read different slip tables.
        /// </summary>
        public rpSlipItemModel(string slipOID, string tablePrefix)
        {
            BindData(slipOID, tablePrefix);
        }

        /// <summary>
        /// Maps an in-memory slip without touching the database.
        /// </summary>
        public rpSlipItemModel(NSProductSlip slip)
        {
            BindData(slip);
        }

        /// <summary>
        /// Items are added in the order slip.Items yields them, and each item's Unit must be set,
        /// since its Name is read. Discount rates and totals are copied as they are.
        /// </summary>
        private void BindData(NSProductSlip slip)
        {
            foreach (var t in slip.Items)
            {
                // NetPrice is NetTotal / Quantity and NetVATPrice is GrandTotal / Quantity, e.g. a
                // net of 90 over 3 units gives 30.
                rpSlipItem item = new rpSlipItem
                {
                    Code = t.Code,
                    Name = t.Name,
                    Quantity = t.Quantity,
                    Unit = t.Unit.Name,
                    Dis1 = t.Dis1,
                    Dis2 = t.Dis2,
                    Dis3 = t.Dis3,
                    Dis4 = t.Dis4,
                    Dis5 = t.Dis5,
                    Dis6 = t.Dis6,
                    Dis7 = t.Dis7,
                    Dis8 = t.Dis8,
                    Dis9 = t.Dis9,
                    Dis10 = t.Dis10,
                    DueDay = t.DueDay,
                    DiscountTotal = t.DiscountTotal,
                    GrandTotal = t.GrandTotal,
                    GrossTotal = t.GrossTotal,
                    NetTotal = t.NetTotal,
                    VATTotal = t.VATTotal,
                    UnitPrice = t.UnitPrice,
                    NetPrice = t.NetTotal / t.Quantity,
                    NetVATPrice = t.GrandTotal / t.Quantity,
                    Index = t.Index,
                    Barcode = t.Barcode

                };
                this.Data.Add(item);
            }


        }

        /// <summary>
        /// The outer reader stays open while a discount query runs for each line, so the per-line
        /// queries nest inside it.
        /// </summary>
        private void BindData(string slipOID,string tablePrefix)
        {
            // Single quotes in slipOID are doubled so the value stays inside the SQL string
            // literal; a null OID becomes an empty literal. d.OID is selected only to look up the
            // line's discount rows.
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery($"select p.Code, p.Name, d.Quantity, u.Name, d.UnitPrice, d.GrossTotal, d.NetTotal, d.DiscountTotal, d.VATTotal, d.GrandTotal, d.OID, d.DueDay from {tablePrefix}Transaction d, Product p, ProductUnit u " +
                $" where d.Slip = '{slipOID?.Replace("'", "''")}' " +
                $"   and p.OID = d.Product " +
                $"   and u.OID = d.Unit "))
            {


                while (dr.Read())
                {
                    rpSlipItem item = new rpSlipItem
                    {
                        Code = dr.GetValueString(0),
                        Name = dr.GetValueString(1),
                        Quantity = Convert.ToDouble(dr.GetValueDouble(2)),
                        Unit = dr.GetValueString(3),
                        UnitPrice = Convert.ToDouble(dr.GetValueDouble(4)),
                        NetPrice = Convert.ToDouble(dr.GetValueDouble(6)) / Convert.ToDouble(dr.GetValueDouble(2)),
                        NetVATPrice = Convert.ToDouble(dr.GetValueDouble(9)) / Convert.ToDouble(dr.GetValueDouble(2)),
                        GrossTotal = Convert.ToDouble(dr.GetValueDouble(5)),
                        NetTotal = Convert.ToDouble(dr.GetValueDouble(6)),
                        DiscountTotal = Convert.ToDouble(dr.GetValueDouble(7)),
                        VATTotal = Convert.ToDouble(dr.GetValueDouble(8)),
                        GrandTotal = Convert.ToDouble(dr.GetValueDouble(9)),
                        DueDay = dr.GetValueInt32(11)
                    };

                    // Ordering by Priority decides which rate lands in Dis1, Dis2 and so on.
                    using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery($"select Rate from {tablePrefix}TransactionDiscountLine " +
                        $" where ItemTr = '{dr.GetValueString(10)?.Replace("'", "''")}' " +
                        $" order by Priority"))
                    {
                        // Slot counter starting at 1; rates 10 and 5 in priority order give Dis1 =
                        // 10 and Dis2 = 5.
                        int sira = 1;

                        while (dq.Read())
                        {
                            // Only the first ten rows are stored; later rows are still read, but
                            // no branch matches them.
                            if (sira == 1)
                                item.Dis1 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 2)
                                item.Dis2 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 3)
                                item.Dis3 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 4)
                                item.Dis4 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 5)
                                item.Dis5 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 6)
                                item.Dis6 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 7)
                                item.Dis7 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 8)
                                item.Dis8 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 9)
                                item.Dis9 = Convert.ToDouble(dq.GetValueDouble(0));
                            else if (sira == 10)
                                item.Dis10 = Convert.ToDouble(dq.GetValueDouble(0));
                            sira++;

                        }


                    }
                    // The item is added only after its discount rates are filled, so the list
                    // never holds a line with some of its rates missing.
                    this.Data.Add(item);
                }
            }
        }
    }
}

using System;
using System.ComponentModel;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Objects
{
    public class rpInvoiceItemModel
    {
        private readonly BindingList<rpInvoiceItem> data = new BindingList<rpInvoiceItem>();

        public BindingList<rpInvoiceItem> Data
        {
            get { return data; }
        }

        // kind 0: the items of invoice id; kind 10: the items of the sales invoices (type 10) of current account id;
        // kind 1: the open order items of current account id
        public rpInvoiceItemModel(int id, int kind)
        {
            if (kind == 1)
            {
                BindData(string.Format(@"select p.OID, p.Code, p.Name, u.Name, d.RemainQty
  from POrderItem d, Product p
    left join ProductUnit u on (u.OID = p.SalesUnit)
  where p.OID = d.Product and d.CurrAcc = {0}
  order by p.Code", id));
            }
            else if (kind == 0)
            {
                BindData(string.Format(@"select p.OID, p.Code, p.Name, u.Name, it.Quantity
  from InvoiceItem it, Product p
    left join ProductUnit u on (u.OID = p.SalesUnit)
  where p.OID = it.Product and it.InvoiceID = '{0}'
  order by p.Code", id));
            }
            else
            {
                BindData(string.Format(@"select p.OID, p.Code, p.Name, u.Name, sum(it.Quantity)
  from InvoiceItem it, Invoice i, Product p
    left join ProductUnit u on (u.OID = p.SalesUnit)
  where i.OID = it.InvoiceID and p.OID = it.Product and i.CurrAcc = {0} and i.Type = {1}
  group by p.OID, p.Code, p.Name, u.Name
  order by p.Code", id, kind));
            }
        }

        public rpInvoiceItemModel(string slipNo)
        {
            BindData(string.Format(@"select p.OID, p.Code, p.Name, u.Name, it.Quantity
  from InvoiceItem it, Product p
    left join ProductUnit u on (u.OID = p.SalesUnit)
  where p.OID = it.Product and it.InvoiceID = '{0}'
  order by p.Code", (slipNo ?? "").Replace("'", "''")));
        }

        void BindData(string sql)
        {
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (dr.Read())
                {
                    Data.Add(new rpInvoiceItem()
                    {
                        Product = dr.GetValueInt32(0).Value,
                        ProductCode = dr.GetValueString(1),
                        ProductName = dr.GetValueString(2),
                        Unit = dr.GetValueString(3),
                        Quantity = dr.GetValueDouble(4) ?? 0
                    });
                }
            }
        }
    }
}

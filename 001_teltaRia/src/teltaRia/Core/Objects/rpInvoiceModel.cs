using System;
using System.ComponentModel;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Objects
{
    public class rpInvoiceModel
    {
        private readonly BindingList<rpInvoice> data = new BindingList<rpInvoice>();

        public BindingList<rpInvoice> Data
        {
            get { return data; }
        }

        // the invoices of a current account; type 0 = all types, else only that slip type (10 invoice, 110 order)
        public rpInvoiceModel(int currAccID, int type)
        {
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select i.OID, i.ActualDate, i.Type,
  (select count(*) from InvoiceItem it where it.InvoiceID = i.OID), (select sum(it.Quantity) from InvoiceItem it where it.InvoiceID = i.OID)
  from Invoice i
  where i.CurrAcc = {0}{1}
  order by i.ActualDate desc", currAccID, type == 0 ? "" : " and i.Type = " + type)))
            {
                while (dr.Read())
                {
                    Data.Add(new rpInvoice()
                    {
                        OID = Convert.ToString(dr.GetValueString(0)),
                        ActualDate = dr.GetValueDateTime(1) ?? DateTime.MinValue,
                        Type = dr.GetValueInt32(2) ?? 0,
                        ItemCount = dr.GetValueInt32(3) ?? 0,
                        Quantity = dr.GetValueDouble(4) ?? 0
                    });
                }
            }
        }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class rpInvoiceItem
    {
        public int Quantity { get; set; }
        public int Product { get; set; }
        public int Unit { get; set; }
    }
}

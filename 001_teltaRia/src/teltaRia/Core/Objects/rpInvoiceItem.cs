using System;

namespace teltaRia.Core.Objects
{
    public class rpInvoiceItem : ModelObject
    {
        public int Product { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Unit { get; set; }
        public double Quantity { get; set; }
    }
}

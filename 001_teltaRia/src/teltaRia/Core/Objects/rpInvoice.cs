using System;

namespace teltaRia.Core.Objects
{
    public class rpInvoice : ModelObject
    {
        public string OID { get; set; }
        public DateTime ActualDate { get; set; }
        public int Type { get; set; }
        public int ItemCount { get; set; }
        public double Quantity { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raProductDiscountLine
    {
        public int? Discount { get; set; }
        public int DiscountType { get; set; }
        public int? Given { get; set; }
        public bool IsModified { get; set; }
        public double Rate { get; set; }
        public double Total { get; set; }
        public int Index { get; set; }
        public int? OID { get; set; }
        public string DiscountCode { get; set; }
        public bool? IsPercent { get; set; }
        public bool? AutoCalc { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raProductSlipDiscountTemplate
    {
        public int? Discount { get; set; }
        public double Fold { get; set; }
        public int? Given { get; set; }
        public bool IsApplied { get; set; }
        public bool IsDeferred { get; set; }
    }
}

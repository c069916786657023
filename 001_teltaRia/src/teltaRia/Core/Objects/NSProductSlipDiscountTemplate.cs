using System;

namespace teltaRia.Core.Objects
{
    public class NSProductSlipDiscountTemplate
    {
        public int? Given { get; set; }
        public int? Discount { get; set; }
        public double Fold { get; set; }
        public bool IsApplied { get; set; }
        public bool IsDeferred { get; set; }
        public enumObjectRecordType DiscountRecordType { get; set; }
        public NSProductTransaction FreeProductAllowedLine { get; set; }
        public string Name { get; set; }
        public string CriteriaString { get; set; }
    }
}

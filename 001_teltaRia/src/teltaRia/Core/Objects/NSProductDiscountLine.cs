using System;
using teltaRia.Core.Helpers;

namespace teltaRia.Core.Objects
{
    public class NSProductDiscountLine
    {
        public double Rate { get; set; }
        public bool IsModified { get; set; }
        public int? Discount { get; set; }
        public int? Given { get; set; }
        public double Total { get; set; }
        public double Limit2 { get; set; }
        public double Limit1 { get; set; }
        public int? GivenLimit { get; set; }
        public enumGivenType GivenType { get; set; }
        public bool? AutoCalc { get; set; }
        public string Code { get; set; }
        public int DiscountType { get; set; }
        public bool IsChanged { get; set; }
        public bool? IsPercent { get; set; }
        public int? OID { get; set; }
        public bool Read { get; set; }
        public int Value { get; set; }
        public int Index { get; set; }
        public int Priority { get; set; }
    }
}

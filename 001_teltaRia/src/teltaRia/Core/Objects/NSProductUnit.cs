using System;

namespace teltaRia.Core.Objects
{
    public class NSProductUnit
    {
        public double Denominator { get; set; }
        public double Numerator { get; set; }
        public string Name { get; set; }
        public int OID { get; set; }
        public string Code { get; set; }
        public int? DefaultRelation { get; set; }
        public string DefaultRelationTag { get; set; }
        public double? Equivalent { get; set; }
        public double? Qty1 { get; set; }
        public double? Qty2 { get; set; }
        public int? RelatedUnit { get; set; }
        public bool IsDivisible { get; set; }
        public double? GrossVolume { get; set; }
        public double? NetVolume { get; set; }
        public double? GrossWeight { get; set; }
        public double? NetWeight { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raProposalItem
    {
        public int? Product { get; set; }
        public double? Quantity { get; set; }
        public int? Unit { get; set; }
        public double? UnitPrice { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raECSlip
    {
        public string Oid { get; set; }
        public string Note { get; set; }
        public string SlipNo { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Neighbourhood { get; set; }
        public string Region { get; set; }
        public string TelNo { get; set; }
        public double GrandTotal { get; set; }
        // the order's quantity, all lines together
        public double Qty { get; set; }
        public string SlipNoFormatted { get { return SlipNo; } }
        public string FormattedGrandTotal { get { return string.Format("{0:#,##0.00}", GrandTotal); } }
        public string FormattedQty { get { return string.Format("{0:#,##0.##}", Qty); } }
    }
}

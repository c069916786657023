using System;

namespace teltaRia.Core.Objects
{
    public class ClosedTransaction
    {
        public int Count { get; set; }
        public double ClosedAmount { get; set; }
        public string OID { get; set; }
    }
}

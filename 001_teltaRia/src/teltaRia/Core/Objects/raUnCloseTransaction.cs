using System;

namespace teltaRia.Core.Objects
{
    public class raUnCloseTransaction
    {
        public double Amount { get; set; }
        public string SourceOID { get; set; }
        public string TargetOID { get; set; }
    }
}

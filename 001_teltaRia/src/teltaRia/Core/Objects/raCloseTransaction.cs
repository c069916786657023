using System;

namespace teltaRia.Core.Objects
{
    public class raCloseTransaction
    {
        public double Amount { get; set; }
        public string TargetOID { get; set; }
    }
}

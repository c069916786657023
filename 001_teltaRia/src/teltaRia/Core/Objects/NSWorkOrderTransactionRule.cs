using System;

namespace teltaRia.Core.Objects
{
    public class NSWorkOrderTransactionRule
    {
        public int Type { get; set; }
        public string Sql { get; set; }
        public string Message { get; set; }
    }
}

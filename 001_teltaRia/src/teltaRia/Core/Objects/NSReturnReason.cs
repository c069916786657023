using System;

namespace teltaRia.Core.Objects
{
    public class NSReturnReason
    {
        public string Code { get; set; }
        public bool? IsSalable { get; set; }
        public string Name { get; set; }
        public int OID { get; set; }
    }
}

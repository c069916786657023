using System;

namespace teltaRia.Core.Objects
{
    public class raECSlip
    {
        public string Oid { get; set; }
        public string Note { get; set; }
        public string SlipNo { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class npMDOLookup
    {
        public string OID { get; set; }
        public string Name { get; set; }
    }
}

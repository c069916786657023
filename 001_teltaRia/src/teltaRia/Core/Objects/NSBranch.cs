using System;

namespace teltaRia.Core.Objects
{
    public class NSBranch
    {
        public int OID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}

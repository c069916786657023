using System;

namespace teltaRia.Core.Objects
{
    public class npMDOListField
    {
        public npMDOProperty Property { get; set; }
        public int Section { get; set; }
        public string DisplayFormat { get; set; }
        public string Prefix { get; set; }
        public string Suffex { get; set; }
        public string TabOID { get; set; }
    }
}

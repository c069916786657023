using System;

namespace teltaRia.Core.Objects
{
    public class NSCompany
    {
        public int OID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class npIDName
    {
        public int OID { get; set; }
        public string Name { get; set; }
        public string OIDStr { get; set; }
        public string Code { get; set; }
        public string ExName { get; set; }
        public int? Company { get; set; }
    }
}

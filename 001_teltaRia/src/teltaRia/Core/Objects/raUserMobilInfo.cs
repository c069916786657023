using System;

namespace teltaRia.Core.Objects
{
    public class raUserMobilInfo
    {
        public string EMail { get; set; }
        public string MobilePhone { get; set; }
        public string OID { get; set; }
    }
}

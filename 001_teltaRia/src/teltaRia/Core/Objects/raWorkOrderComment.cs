using System;

namespace teltaRia.Core.Objects
{
    public class raWorkOrderComment
    {
        public DateTime ActualDate { get; set; }
        public string Comment { get; set; }
        public string OID { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class NSToGoDutyList
    {
        public DateTime CreatedOn { get; set; }
        public int OID { get; set; }
    }
}

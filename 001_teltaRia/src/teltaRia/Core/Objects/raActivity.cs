using System;

namespace teltaRia.Core.Objects
{
    public class raActivity
    {
        public string ActivityID { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? StartDate { get; set; }
    }
}

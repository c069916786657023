using System;

namespace teltaRia.Core.Objects
{
    public class npActivityInfo
    {
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public Guid? ActivityID { get; set; }
        public bool IsEmpty { get; set; }
        public int StartKM { get; set; }
        public double? EndKM { get; set; }
    }
}

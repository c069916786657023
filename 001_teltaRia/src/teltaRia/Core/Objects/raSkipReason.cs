using System;

namespace teltaRia.Core.Objects
{
    public class raSkipReason
    {
        public string ActivityID { get; set; }
        public int? CurrentAccount { get; set; }
        public string Description { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public DateTime? RDate { get; set; }
        public int? Reason { get; set; }
        public string VisitID { get; set; }
    }
}

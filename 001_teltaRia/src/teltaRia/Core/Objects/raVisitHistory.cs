using System;

namespace teltaRia.Core.Objects
{
    public class raVisitHistory
    {
        public string ActivityID { get; set; }
        public int? CurrentAccount { get; set; }
        public double? ELatitude { get; set; }
        public double? ELongitude { get; set; }
        public DateTime? EndDate { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public DateTime? RDate { get; set; }
        public DateTime? StartDate { get; set; }
        public string VisitID { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raKMInfo
    {
        public string ActivityID { get; set; }
        public DateTime? ActualDate { get; set; }
        public int? CurrentAccount { get; set; }
        public double? KM { get; set; }
        public int? Type { get; set; }
    }
}

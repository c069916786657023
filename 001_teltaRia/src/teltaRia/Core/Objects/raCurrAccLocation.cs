using System;

namespace teltaRia.Core.Objects
{
    public class raCurrAccLocation
    {
        public int? CurrAcc { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public DateTime? RDate { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raLocationTemp
    {
        public double Heading { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTime RDate { get; set; }
        public double Speed { get; set; }
        public double Utc { get; set; }
    }
}

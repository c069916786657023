using System;

namespace teltaRia.Core.Objects
{
    public class NSLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class NSMilAndCarat
    {
        public double Carat { get; set; }
        public double Millienes { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class NSMilAndCarat
    {
        public int Carat { get; set; }
        public int Millienes { get; set; }
    }
}

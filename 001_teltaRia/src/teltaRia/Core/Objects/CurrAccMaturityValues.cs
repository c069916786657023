using System;

namespace teltaRia.Core.Objects
{
    public class CurrAccMaturityValues
    {
        public double RequiredMinCollection { get; set; }
        public int DocCount { get; set; }
        public int AvgMaturityDay { get; set; }
        public bool IsWarn { get; set; }
        public double MaturityAmount { get; set; }
        public bool IsAvg { get; set; }
        public double DMaturityAmount { get; set; }
        public int DMaturityDay { get; set; }
        public bool HasInfo { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raFieldLog
    {
        public string Description { get; set; }
        public string ActivityID { get; set; }
        public double? Amount { get; set; }
        public int? CurrAcc { get; set; }
        public double? OldAmount { get; set; }
        public DateTime? RDate { get; set; }
        public int? Type { get; set; }
        public int? WNo { get; set; }
    }
}

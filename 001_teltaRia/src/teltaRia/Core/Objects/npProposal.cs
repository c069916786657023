using System;

namespace teltaRia.Core.Objects
{
    public class npProposal
    {
        public string OID { get; set; }
        public string CurrAccName { get; set; }
        public string StageName { get; set; }
        public string Summary { get; set; }
        public DateTime? ActualDate { get; set; }
        public double? Amount { get; set; }
        public DateTime? CompletionDate { get; set; }
        public string Currency { get; set; }
        public int? ItemCount { get; set; }
        public string SlipNo { get; set; }
        public int? Status { get; set; }
    }
}

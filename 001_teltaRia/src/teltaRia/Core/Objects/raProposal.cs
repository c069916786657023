using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raProposal
    {
        public List<raProposalItem> Items { get; set; } = new List<raProposalItem>();
        public string OID { get; set; }
        public DateTime? ActualDate { get; set; }
        public double? Amount { get; set; }
        public DateTime? CompletionDate { get; set; }
        public string ContactPerson { get; set; }
        public double? CoverageOfDemand { get; set; }
        public int Currency { get; set; }
        public int CurrentAccount { get; set; }
        public string CustomerFeedback { get; set; }
        public string Description { get; set; }
        public DateTime? DispatchDate { get; set; }
        public bool? Dispatched { get; set; }
        public string Email { get; set; }
        public int ExchangeRate { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsNew { get; set; }
        public string LostDescription { get; set; }
        public string LostReason { get; set; }
        public int? PaymentDueDay { get; set; }
        public string PaymentType { get; set; }
        public string PhoneNumber { get; set; }
        public int? Project { get; set; }
        public int? RevisionNumber { get; set; }
        public string SlipNo { get; set; }
        public int? SpecCode1 { get; set; }
        public int? SpecCode2 { get; set; }
        public string Stage { get; set; }
        public string Summary { get; set; }
        public int? WarrantyPeriod { get; set; }
        public bool WarrantyPeriodDemand { get; set; }
        public string Winner { get; set; }
    }
}

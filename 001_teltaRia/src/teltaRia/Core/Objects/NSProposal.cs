using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSProposal
    {
        public List<NSProductTransaction> Items { get; set; } = new List<NSProductTransaction>();
        public NSCurrAcc CurrentAccount { get; set; }
        public npIDName Project { get; set; }
        public npIDName SpecCode1 { get; set; }
        public npIDName SpecCode2 { get; set; }
        public string OID { get; set; }
        public DateTime CompletionDate { get; set; }
        public DateTime DispatchDate { get; set; }
        public npIDName LostReason { get; set; }
        public npIDName PaymentType { get; set; }
        public npIDName Stage { get; set; }
        public int? _ProjectOID { get; set; }
        public int? _SpecCode1OID { get; set; }
        public int? _SpecCode2OID { get; set; }
        public DateTime ActualDate { get; set; } = DateTime.Today;
        public string ContactPerson { get; set; }
        public double CoverageOfDemand { get; set; }
        public string CustomerFeedback { get; set; }
        public string Description { get; set; }
        public bool Dispatched { get; set; }
        public string Email { get; set; }
        public bool IsNew { get; set; }
        public string LostDescription { get; set; }
        public int PaymentDueDay { get; set; }
        public string PhoneNumber { get; set; }
        public string SlipNo { get; set; }
        public string Summary { get; set; }
        public int WarrantyPeriod { get; set; }
        public bool WarrantyPeriodDemand { get; set; }
        public string Winner { get; set; }
        public string _LostReasonOID { get; set; }
        public string _PaymentOID { get; set; }
        public string _StageOID { get; set; }
        public List<npIDName> projectList { get; set; } = new List<npIDName>();
        public List<npIDName> specList1 { get; set; } = new List<npIDName>();
        public List<npIDName> specList2 { get; set; } = new List<npIDName>();
        public double Amount { get; set; }
        public List<npIDName> lostList { get; set; } = new List<npIDName>();
        public List<npIDName> paymentList { get; set; } = new List<npIDName>();
        public List<npIDName> stageList { get; set; } = new List<npIDName>();
        public int RevisionNumber { get; set; }

        public void CalculateSlip()
        {
            double amount = 0;
            foreach (NSProductTransaction item in Items)
            {
                item.CalcItemDiscount();
                amount += item.NetTotal;
            }
            Amount = amount;
        }
    }
}

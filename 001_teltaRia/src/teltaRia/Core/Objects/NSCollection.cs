using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSCollection
    {
        public NSCurrAcc CurrAcc { get; set; }
        public double Amount { get; set; }
        public int? ProjectCode { get; set; }
        public Guid OID { get; set; }
        public double ExRate { get; set; }
        public int? SpecCode { get; set; }
        public enumCollectionType Type { get; set; }
        public int? CreditCardPlan { get; set; }
        public int ProjectCodeIndex { get; set; }
        public int SpecCodeSelectedIndex { get; set; }
        public DateTime RDate { get; set; }
        public int? Currency { get; set; }
        public string Description { get; set; }
        public DateTime DueDate { get; set; }
        public int CreditCardPlanIndex { get; set; }
        public string PaymentPlace { get; set; }
        public string ReceiptNumber { get; set; }
        public string Debtor { get; set; }
        public NSCurrAcc VCurrAcc { get; set; }
        public string AccountNo { get; set; }
        public string BankBranch { get; set; }
        public string BankName { get; set; }
        public string SerialNo { get; set; }
        public int CurrencySelectedIndex { get; set; }
        public string IBANNo { get; set; }
        public int Bank { get; set; }
        public int BankIndex { get; set; }
        public bool IsNew { get; set; }
        public List<ClosedTransaction> ClosedTransactions { get; set; } = new List<ClosedTransaction>();
        public double OldAmount { get; set; }
        public bool IsEnd { get; set; }
    }
}

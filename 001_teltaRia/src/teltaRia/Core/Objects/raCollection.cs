using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raCollection
    {
        public List<raCloseTransaction> ClosedTransactions { get; set; } = new List<raCloseTransaction>();
        public DateTime RDate { get; set; }
        public string ActivityID { get; set; }
        public double Amount { get; set; }
        public int? CreditCardPlan { get; set; }
        public int Currency { get; set; }
        public string Description { get; set; }
        public string OID { get; set; }
        public int? ProjectCode { get; set; }
        public string ReceiptNumber { get; set; }
        public int? SpecCode { get; set; }
        public string VisitID { get; set; }
        public string AccountNo { get; set; }
        public string BankBranch { get; set; }
        public string BankName { get; set; }
        public int CurrentAccount { get; set; }
        public string Debtor { get; set; }
        public DateTime? DueDate { get; set; }
        public double ExRate { get; set; }
        public string IBANNo { get; set; }
        public bool IsEnd { get; set; }
        public string PaymentPlace { get; set; }
        public string SerialNo { get; set; }
        public int Type { get; set; }
    }
}

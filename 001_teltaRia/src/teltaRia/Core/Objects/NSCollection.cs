using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace teltaRia.Core.Objects
{
    // A collection being entered: a new one until saved; picker indexes at none (-1); the pages show what the keypad and pickers change.
    public class NSCollection : INotifyPropertyChanged
    {
        private double amount;
        private double exRate;
        private int projectCodeIndex = -1;
        private int specCodeSelectedIndex = -1;
        private int creditCardPlanIndex = -1;
        private int currencySelectedIndex;

        public event PropertyChangedEventHandler PropertyChanged;

        public NSCurrAcc CurrAcc { get; set; }
        public double Amount
        {
            get { return amount; }
            set
            {
                amount = value;
                Changed(nameof(Amount));
            }
        }
        public int? ProjectCode { get; set; }
        public Guid OID { get; set; }
        public double ExRate
        {
            get { return exRate; }
            set
            {
                exRate = value;
                Changed(nameof(ExRate));
            }
        }
        public int? SpecCode { get; set; }
        public enumCollectionType Type { get; set; }
        public int? CreditCardPlan { get; set; }
        public int ProjectCodeIndex
        {
            get { return projectCodeIndex; }
            set
            {
                projectCodeIndex = value;
                Changed(nameof(ProjectCodeIndex));
            }
        }
        public int SpecCodeSelectedIndex
        {
            get { return specCodeSelectedIndex; }
            set
            {
                specCodeSelectedIndex = value;
                Changed(nameof(SpecCodeSelectedIndex));
            }
        }
        public DateTime RDate { get; set; }
        public int? Currency { get; set; }
        public string Description { get; set; }
        public DateTime DueDate { get; set; }
        public int CreditCardPlanIndex
        {
            get { return creditCardPlanIndex; }
            set
            {
                creditCardPlanIndex = value;
                Changed(nameof(CreditCardPlanIndex));
            }
        }
        public string PaymentPlace { get; set; }
        public string ReceiptNumber { get; set; }
        public string Debtor { get; set; }
        public NSCurrAcc VCurrAcc { get; set; }
        public string AccountNo { get; set; }
        public string BankBranch { get; set; }
        public string BankName { get; set; }
        public string SerialNo { get; set; }
        public int CurrencySelectedIndex
        {
            get { return currencySelectedIndex; }
            set
            {
                currencySelectedIndex = value;
                Changed(nameof(CurrencySelectedIndex));
            }
        }
        public string IBANNo { get; set; }
        public int Bank { get; set; }
        public int BankIndex { get; set; } = -1;
        public bool IsNew { get; set; } = true;
        public List<ClosedTransaction> ClosedTransactions { get; set; } = new List<ClosedTransaction>();
        public double OldAmount { get; set; }
        public bool IsEnd { get; set; }

        private void Changed(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

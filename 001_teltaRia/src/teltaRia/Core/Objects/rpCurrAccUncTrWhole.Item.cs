using System;

namespace teltaRia.Core.Objects
{
    public class rpCurrAccUncTrWhole
    {
        public int Type { get; set; }
        public string TypeName { get; set; }
        public double SettAmount { get; set; }
        public int CCOID { get; set; }
        public string DayName { get; set; }
        public string CCName { get; set; }
        public DateTime DueDate { get; set; }
        public int IO { get; set; }
        public string OID { get; set; }
        public DateTime ActualDate { get; set; }
        public double Amount { get; set; }
        public int? Priority { get; set; }
        public string Description { get; set; }
        public int DueDay { get; set; }
        public string GroupStr { get; set; }
        public int? ProjectCode { get; set; }
        public double SettAmountR { get; set; }
        public string ShipTo { get; set; }
        public string SlipNo { get; set; }
        public string Staff { get; set; }
        public string StaffOID { get; set; }
        public DateTime AvgDate { get; set; }
        public int DueDayx { get; set; }
        public bool IsInField { get; set; }
        public bool IsUsed { get; set; }
        public double Summary { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raProductSlip
    {
        public List<raProductSlipDiscountTemplate> DiscountTemplates { get; set; } = new List<raProductSlipDiscountTemplate>();
        public List<raProductTransaction> Items { get; set; } = new List<raProductTransaction>();
        public string OID { get; set; }
        public int Type { get; set; }
        public string ActivityID { get; set; }
        public int? CanceledReason { get; set; }
        public int CurrAcc { get; set; }
        public string Desc1 { get; set; }
        public string Desc2 { get; set; }
        public double Dis1 { get; set; }
        public int Dis1OID { get; set; }
        public double DiscountTotal { get; set; }
        public int DispatchCurrAcc { get; set; }
        public DateTime DueDate { get; set; }
        public int? DueDay { get; set; }
        public double GrandTotal { get; set; }
        public double GrossTotal { get; set; }
        public bool IsCanceled { get; set; }
        public bool IsVATIncluded { get; set; }
        public double NetTotal { get; set; }
        public int PaymentMethod { get; set; }
        public int? ProjectCode { get; set; }
        public DateTime RDate { get; set; }
        public int? SpecCode1 { get; set; }
        public int? SpecCode2 { get; set; }
        public double SubDiscountTotal { get; set; }
        public double VATTotal { get; set; }
        public string DocumentNo { get; set; }
        public bool HasMaturityIssue { get; set; }
        public bool HasRiskIssue { get; set; }
        public string IssueMaturityMessage { get; set; }
        public string IssueRiskMessage { get; set; }
        public DateTime ShipToDate { get; set; }
        public string Signature64 { get; set; }
        public string VisitID { get; set; }
        public double EarnedPoints { get; set; }
        public string ProposalID { get; set; }
        public string SalesOrderOid { get; set; }
        public string SerialState { get; set; }
        public int? Warehouse { get; set; }
        public int? Warehouse2 { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSProductSlip
    {
        public enumSlipType Type { get; set; }
        public NSCurrAcc CurrAcc { get; set; }
        public List<NSProductTransaction> Items { get; set; } = new List<NSProductTransaction>();
        public NSCurrAcc DispatchCurrAcc { get; set; }
        public string OID { get; set; }
        public int? SpecCode1 { get; set; }
        public int DueDay { get; set; }
        public int? SpecCode2 { get; set; }
        public int? ProjectCode { get; set; }
        public bool IsVATIncluded { get; set; }
        public double GrandTotal { get; set; }
        public DateTime DueDate { get; set; }
        public enumProductSlipPaymentMethod PaymentMethod { get; set; }
        public string SignaturePoints { get; set; }
        public string DocumentNo { get; set; }
        public string Desc1 { get; set; }
        public List<NSProductSlipDiscountTemplate> DiscountTemplates { get; set; } = new List<NSProductSlipDiscountTemplate>();
        public bool HasRiskIssue { get; set; }
        public bool IsNew { get; set; }
        public string IssueRiskMessage { get; set; }
        public int? Warehouse { get; set; }
        public string Desc2 { get; set; }
        public string Signature64 { get; set; }
        public bool HasMaturityIssue { get; set; }
        public string IssueMaturityMessage { get; set; }
        public DateTime RDate { get; set; }
        public double EarnedPoints { get; set; }
        public int SpecCode1SelectedIndex { get; set; }
        public int? Warehouse2 { get; set; }
        public double DiscountTotal { get; set; }
        public double GrossTotal { get; set; }
        public NSCodeNameObject SerialState { get; set; }
        public double HasPoints { get; set; }
        public bool IsGALDAVIKTalep { get; set; }
        public double NetTotal { get; set; }
        public int ProjectCodeIndex { get; set; }
        public List<raProductTransaction> ProposalItems { get; set; } = new List<raProductTransaction>();
        public int SpecCode2SelectedIndex { get; set; }
        public bool IsWMS { get; set; }
        public List<VATGroup> VATGroupList { get; set; } = new List<VATGroup>();
        public bool AllowNegativeWH { get; set; }
        public List<NSCollection> Collections { get; set; } = new List<NSCollection>();
        public int PaymentMethodIndex { get; set; }
        public List<NSProductTransaction> ReturnItems { get; set; } = new List<NSProductTransaction>();
        public DateTime ShipToDate { get; set; }
        public double SubDiscountTotal { get; set; }
        public double VATTotal { get; set; }
        public int WarehouseIndex { get; set; }
        public double Dis1 { get; set; }
        public int Dis1OID { get; set; }
        public bool HasCustomLineData { get; set; }
        public double OldGrandTotal { get; set; }
        public int _totalhas { get; set; }
        public List<object> newAddedFreeProducts { get; set; } = new List<object>();
        public bool IsSlipChanged { get; set; }
        public string ProjectNo { get; set; }
        public string ProposalID { get; set; }
        public string SalesOrderOid { get; set; }
        public int SourceWhsDeptOid { get; set; }
        public string FormattedDiscountTotal { get; set; }
        public string FormattedGrandTotal { get; set; }
        public string FormattedGrossTotal { get; set; }
        public string FormattedNetTotal { get; set; }
        public string FormattedSubTotal { get; set; }
        public string FormattedVATTotal { get; set; }
        public bool HasCustomLineData2 { get; set; }
        public int WarehouseIndex2 { get; set; }
        public double _totalham { get; set; }
        public bool IsLoadingSlip { get; set; }
        public int Oid { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSProductTransaction
    {
        public List<NSProductDiscountLine> DiscountLines { get; set; } = new List<NSProductDiscountLine>();
        public double Quantity { get; set; }
        public NSProductUnit Unit { get; set; }
        public List<NSProductUnit> Units { get; set; } = new List<NSProductUnit>();
        public double UnitPrice { get; set; }
        public List<MaturityGroupItem> MaturityList { get; set; } = new List<MaturityGroupItem>();
        public int Product { get; set; }
        public double VAT { get; set; }
        public MaturityGroupItem MaturityGroup { get; set; }
        public double VATPrice { get; set; }
        public int? eSalesUnit { get; set; }
        public bool IsInSlip { get; set; }
        public bool IsFree { get; set; }
        public double? FFold { get; set; }
        public int? ePriceUnit { get; set; }
        public int? sSalesUnit { get; set; }
        public string Code { get; set; }
        public int? FDiscount { get; set; }
        public double Dis3 { get; set; }
        public double Dis4 { get; set; }
        public double Dis2 { get; set; }
        public double Dis1 { get; set; }
        public double Dis5 { get; set; }
        public double Dis6 { get; set; }
        public bool IsPriceModified { get; set; }
        public double QuantityFree { get; set; }
        public string Name { get; set; }
        public string SerialNo { get; set; }
        public int DueDay { get; set; }
        public int? OptionalCampaign { get; set; }
        public double Dis7 { get; set; }
        public double Dis8 { get; set; }
        public bool IsVATIncluded { get; set; }
        public int? sPriceUnit { get; set; }
        public string Oid { get; set; }
        public string DispatchItem { get; set; }
        public string Barcode { get; set; }
        public Guid? SetGuid { get; set; }
        public string DispatchItemQuantityString { get; set; }
        public int Index { get; set; }
        public double Quantity2 { get; set; }
        public int? AddGrp1 { get; set; }
        public int? AddGrp2 { get; set; }
        public double Dis9 { get; set; }
        public double? TotalBalance { get; set; }
        public double NetTotal { get; set; }
        public double BaseQuantity { get; set; }
        public NSReturnReason Reason { get; set; }
        public int? SlipParsing { get; set; }
        public List<NSProductDiscountLine> DiscountList { get; set; } = new List<NSProductDiscountLine>();
        public double GrandTotal { get; set; }
        public double GrossTotal { get; set; }
        public bool HasDispatchItem { get; set; }
        public double? PendingOrderQty { get; set; }
        public int Priority { get; set; }
        public double? UnitConvRate { get; set; }
        public bool IsSerial { get; set; }
        public int? FGiven { get; set; }
        public bool Flag1 { get; set; }
        public bool IsInEditMode { get; set; }
        public int? CompleteState { get; set; }
        public double Dis10 { get; set; }
        public double DiscountTotal { get; set; }
        public bool IsComplete { get; set; }
        public bool? IsNewDispatch { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public bool Shout { get; set; }
        public int? WaybillTrdLine { get; set; }
        public string BackColor { get; set; }
        public string ForeColor { get; set; }
        public double? PlannedQyt { get; set; }
        public int? PromotionType { get; set; }
        public double VATTotal { get; set; }
        public int FreeProductAllowedLine { get; set; }
        public bool HasProblem { get; set; }
        public string Description { get; set; }
        public string FormattedBalance { get; set; }
        public string FormattedOrjSalesPrice { get; set; }
        public string FormattedPrice { get; set; }
        public string FormattedQuantity { get; set; }
        public string FormattedSalesPrice { get; set; }
        public double LocalUnitPrice { get; set; }
        public List<NSProductResponsiblePersons> ResponsiblePersons { get; set; } = new List<NSProductResponsiblePersons>();
        public string UnitName { get; set; }
        public double _totalham { get; set; }
        public double _totalhas { get; set; }
        public List<NSProductItemAddFieldValues> AddFieldValues { get; set; } = new List<NSProductItemAddFieldValues>();
        public double CondPrice { get; set; }
        public double CondQty { get; set; }
        public double OCDisRate { get; set; }
        public List<NSProductPalletItem> PalletItems { get; set; } = new List<NSProductPalletItem>();
        public double SubDiscountTotal { get; set; }
    }
}

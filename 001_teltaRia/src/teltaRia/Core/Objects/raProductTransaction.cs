using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class raProductTransaction
    {
        public int Product { get; set; }
        public double Quantity { get; set; }
        public string Oid { get; set; }
        public string SerialNo { get; set; }
        public double Quantity2 { get; set; }
        public double Remain { get; set; }
        public int Unit { get; set; }
        public List<raProductDiscountLine> DiscountLines { get; set; } = new List<raProductDiscountLine>();
        public string Description { get; set; }
        public double UnitPrice { get; set; }
        public int? FDiscount { get; set; }
        public double? FFold { get; set; }
        public int? FGiven { get; set; }
        public bool IsFree { get; set; }
        public int? OptionalCampaign { get; set; }
        public Guid? SetGuid { get; set; }
        public string DispatchItem { get; set; }
        public int DueDay { get; set; }
        public bool IsPriceModified { get; set; }
        public bool IsVATIncluded { get; set; }
        public double? LocalUnitPrice { get; set; }
        public int? Reason { get; set; }
        public double VAT { get; set; }
        public double VATPrice { get; set; }
        public List<raProductDiscountLine> DiscountList { get; set; } = new List<raProductDiscountLine>();
        public string ProjectNo { get; set; }
        public int Complete { get; set; }
        public int Currency { get; set; }
        public bool IsNewDispatch { get; set; }
        public double PlannedQyt { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public int PromotionType { get; set; }
        public string ReasonS { get; set; }
        public List<NSProductResponsiblePersons> ResponsiblePersons { get; set; } = new List<NSProductResponsiblePersons>();
        public double UnitConvRate { get; set; }
        public int WaybillTrdLine { get; set; }
        // an e-commerce order's line: the product code, the stock in the warehouses; red while the stock or the reading falls short
        public string PCode { get; set; }
        public double? WhBalance { get; set; }
        [JsonIgnore]
        public string WhBalanceFormatted { get { return string.Format("{0:#,##0.##}", WhBalance ?? 0); } }
        [JsonIgnore]
        public Color WhBalanceFormattedColor { get { return (WhBalance ?? 0) < Remain ? Color.Red : Color.Green; } }
        [JsonIgnore]
        public Color BackColorFormatted { get { return Remain <= 0 ? Color.Green : Quantity2 > 0 ? Color.FromHex("#FFA726") : Color.Red; } }
    }
}

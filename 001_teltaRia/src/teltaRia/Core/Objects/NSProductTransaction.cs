using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace teltaRia.Core.Objects
{
    public class NSProductTransaction : INotifyPropertyChanged
    {
        public List<NSProductDiscountLine> DiscountLines { get; set; } = new List<NSProductDiscountLine>();

        double quantity;
        public double Quantity
        {
            get { return quantity; }
            set { Set(ref quantity, value, nameof(Quantity), nameof(FormattedQuantity), nameof(RowColor)); }
        }

        NSProductUnit unit;
        public NSProductUnit Unit
        {
            get { return unit; }
            set { Set(ref unit, value, nameof(Unit), nameof(FormattedSalesPrice), nameof(FormattedBasePrice), nameof(FormattedQuantity)); }
        }

        List<NSProductUnit> units = new List<NSProductUnit>();
        public List<NSProductUnit> Units
        {
            get { return units; }
            set { Set(ref units, value, nameof(Units), nameof(FormattedUnit1), nameof(FormattedUnit2), nameof(FormattedUnit3)); }
        }

        double unitPrice;
        public double UnitPrice
        {
            get { return unitPrice; }
            set { Set(ref unitPrice, value, nameof(UnitPrice), nameof(FormattedPrice), nameof(FormattedSalesPrice), nameof(FormattedSalesPriceSingle), nameof(FormattedBasePrice)); }
        }

        List<MaturityGroupItem> maturityList = new List<MaturityGroupItem>();
        public List<MaturityGroupItem> MaturityList
        {
            get { return maturityList; }
            set { Set(ref maturityList, value, nameof(MaturityList)); }
        }

        public int Product { get; set; }

        double vat;
        public double VAT
        {
            get { return vat; }
            set { Set(ref vat, value, nameof(VAT), nameof(FormattedVATRate)); }
        }

        MaturityGroupItem maturityGroup;
        public MaturityGroupItem MaturityGroup
        {
            get { return maturityGroup; }
            set { Set(ref maturityGroup, value, nameof(MaturityGroup)); }
        }

        double vatPrice;
        public double VATPrice
        {
            get { return vatPrice; }
            set { Set(ref vatPrice, value, nameof(VATPrice)); }
        }

        public int? eSalesUnit { get; set; }

        bool isInSlip;
        public bool IsInSlip
        {
            get { return isInSlip; }
            set { Set(ref isInSlip, value, nameof(IsInSlip)); }
        }

        bool isFree;
        public bool IsFree
        {
            get { return isFree; }
            set { Set(ref isFree, value, nameof(IsFree), nameof(CanEditQuantity)); }
        }

        double? fFold;
        public double? FFold
        {
            get { return fFold; }
            set { Set(ref fFold, value, nameof(FFold), nameof(FormattedFFold), nameof(IsFoldVisible)); }
        }

        public int? ePriceUnit { get; set; }
        public int? sSalesUnit { get; set; }

        string code;
        public string Code
        {
            get { return code; }
            set { Set(ref code, value, nameof(Code), nameof(Label2)); }
        }

        public int? FDiscount { get; set; }

        double dis3;
        public double Dis3
        {
            get { return dis3; }
            set { Set(ref dis3, value, nameof(Dis3)); }
        }

        double dis4;
        public double Dis4
        {
            get { return dis4; }
            set { Set(ref dis4, value, nameof(Dis4)); }
        }

        double dis2;
        public double Dis2
        {
            get { return dis2; }
            set { Set(ref dis2, value, nameof(Dis2)); }
        }

        double dis1;
        public double Dis1
        {
            get { return dis1; }
            set { Set(ref dis1, value, nameof(Dis1)); }
        }

        double dis5;
        public double Dis5
        {
            get { return dis5; }
            set { Set(ref dis5, value, nameof(Dis5)); }
        }

        double dis6;
        public double Dis6
        {
            get { return dis6; }
            set { Set(ref dis6, value, nameof(Dis6)); }
        }

        public bool IsPriceModified { get; set; }

        double quantityFree;
        public double QuantityFree
        {
            get { return quantityFree; }
            set { Set(ref quantityFree, value, nameof(QuantityFree)); }
        }

        string name;
        public string Name
        {
            get { return name; }
            set { Set(ref name, value, nameof(Name), nameof(Label1)); }
        }

        public string SerialNo { get; set; }

        int dueDay;
        public int DueDay
        {
            get { return dueDay; }
            set { Set(ref dueDay, value, nameof(DueDay)); }
        }

        int? optionalCampaign;
        public int? OptionalCampaign
        {
            get { return optionalCampaign; }
            set { Set(ref optionalCampaign, value, nameof(OptionalCampaign), nameof(CanEditQuantity)); }
        }

        double dis7;
        public double Dis7
        {
            get { return dis7; }
            set { Set(ref dis7, value, nameof(Dis7)); }
        }

        double dis8;
        public double Dis8
        {
            get { return dis8; }
            set { Set(ref dis8, value, nameof(Dis8)); }
        }

        public bool IsVATIncluded { get; set; }
        public int? sPriceUnit { get; set; }
        // a new line is new: its own OID, the readers of saved lines give theirs
        public string Oid { get; set; } = Guid.NewGuid().ToString();
        public string DispatchItem { get; set; }

        string barcode;
        public string Barcode
        {
            get { return barcode; }
            set { Set(ref barcode, value, nameof(Barcode), nameof(Label2)); }
        }

        public Guid? SetGuid { get; set; }

        string dispatchItemQuantityString;
        public string DispatchItemQuantityString
        {
            get { return dispatchItemQuantityString; }
            set { Set(ref dispatchItemQuantityString, value, nameof(DispatchItemQuantityString), nameof(Label2)); }
        }

        public int Index { get; set; }
        public double Quantity2 { get; set; }
        public int? AddGrp1 { get; set; }
        public int? AddGrp2 { get; set; }

        double dis9;
        public double Dis9
        {
            get { return dis9; }
            set { Set(ref dis9, value, nameof(Dis9)); }
        }

        double? totalBalance;
        public double? TotalBalance
        {
            get { return totalBalance; }
            set { Set(ref totalBalance, value, nameof(TotalBalance), nameof(FormattedBalance), nameof(BalanceColor)); }
        }

        public double NetTotal { get; set; }
        public double BaseQuantity { get; set; }

        NSReturnReason reason;
        public NSReturnReason Reason
        {
            get { return reason; }
            set { Set(ref reason, value, nameof(Reason)); }
        }

        public int? SlipParsing { get; set; }
        public List<NSProductDiscountLine> DiscountList { get; set; } = new List<NSProductDiscountLine>();

        double grandTotal;
        public double GrandTotal
        {
            get { return grandTotal; }
            set { Set(ref grandTotal, value, nameof(GrandTotal), nameof(FormattedGrandTotal)); }
        }

        public double GrossTotal { get; set; }
        public bool HasDispatchItem { get; set; }

        double? pendingOrderQty;
        public double? PendingOrderQty
        {
            get { return pendingOrderQty; }
            set { Set(ref pendingOrderQty, value, nameof(PendingOrderQty), nameof(PendingOrderQtyFormatted), nameof(IsPendingOrderVisible)); }
        }

        public int Priority { get; set; }
        public double? UnitConvRate { get; set; }
        public bool IsSerial { get; set; }
        public int? FGiven { get; set; }

        bool flag1;
        public bool Flag1
        {
            get { return flag1; }
            set { Set(ref flag1, value, nameof(Flag1)); }
        }

        public bool IsInEditMode { get; set; }
        public int? CompleteState { get; set; }

        double dis10;
        public double Dis10
        {
            get { return dis10; }
            set { Set(ref dis10, value, nameof(Dis10)); }
        }

        public double DiscountTotal { get; set; }
        public bool IsComplete { get; set; }
        public bool? IsNewDispatch { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public bool Shout { get; set; }
        public int? WaybillTrdLine { get; set; }

        string backColor;
        public string BackColor
        {
            get { return backColor; }
            set { Set(ref backColor, value, nameof(BackColor), nameof(BackColorFormatted), nameof(IsVBoxVisible)); }
        }

        string foreColor;
        public string ForeColor
        {
            get { return foreColor; }
            set { Set(ref foreColor, value, nameof(ForeColor), nameof(ForeColorFormatted)); }
        }

        public double? PlannedQyt { get; set; }
        public int? PromotionType { get; set; }
        public double VATTotal { get; set; }
        public NSProductTransaction FreeProductAllowedLine { get; set; }
        public bool HasProblem { get; set; }
        public string Description { get; set; }
        public string FormattedOrjSalesPrice { get; set; }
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

        public event PropertyChangedEventHandler PropertyChanged;

        // what the item rows, the item panel and the campaign rows show
        public string Label1
        {
            get { return Name; }
        }

        public string Label2
        {
            get { return string.Join(" - ", new[] { Code, Barcode, DispatchItemQuantityString }.Where(x => !string.IsNullOrEmpty(x))); }
        }

        public string FormattedPrice
        {
            get { return string.Format("{0:#,##0.00#}", UnitPrice); }
        }

        public string FormattedSalesPriceSingle
        {
            get { return string.Format("{0:#,##0.00#}{1}", UnitPrice, Xamarin.Forms.Application.Current.Properties["LCRNC"]); }
        }

        public string FormattedSalesPrice
        {
            get { return FormattedSalesPriceSingle + (Unit == null ? "" : " / " + Unit.Name); }
        }

        // the price of one base unit (BaseQuantity = Quantity x Denominator / Numerator)
        public string FormattedBasePrice
        {
            get { return Unit == null || Unit.Denominator == 0 ? null : string.Format("{0:#,##0.00#}", UnitPrice * Unit.Numerator / Unit.Denominator); }
        }

        public string FormattedQuantity
        {
            get { return string.Format("{0:#,##0.###}", Quantity) + (Unit == null ? "" : " " + Unit.Name); }
        }

        public string FormattedBalance
        {
            get { return string.Format("{0:#,##0.###}", TotalBalance ?? 0); }
        }

        public Xamarin.Forms.Color BalanceColor
        {
            get { return (TotalBalance ?? 0) > 0 ? Helpers.Colors.DarkGray : Helpers.Colors.Red; }
        }

        public string FormattedGrandTotal
        {
            get { return string.Format("{0:#,##0.00}", GrandTotal); }
        }

        public string FormattedVATRate
        {
            get { return string.Format("%{0:0.##}", VAT); }
        }

        public string FormattedUnit1
        {
            get { return FormattedUnit(0); }
        }

        public string FormattedUnit2
        {
            get { return FormattedUnit(1); }
        }

        public string FormattedUnit3
        {
            get { return FormattedUnit(2); }
        }

        public string FormattedFFold
        {
            get { return FFold.HasValue ? string.Format("x{0:0.###}", FFold.Value) : null; }
        }

        public bool IsFoldVisible
        {
            get { return (FFold ?? 0) > 0; }
        }

        public string PendingOrderQtyFormatted
        {
            get { return string.Format(" {0:#,##0.###} ", PendingOrderQty ?? 0); }
        }

        public bool IsPendingOrderVisible
        {
            get { return (PendingOrderQty ?? 0) > 0; }
        }

        // the gift lines of campaigns keep the quantity their campaign gave
        public bool CanEditQuantity
        {
            get { return !(IsFree && (OptionalCampaign.HasValue || FDiscount.HasValue)); }
        }

        public Xamarin.Forms.Color BackColorFormatted
        {
            get { return string.IsNullOrEmpty(BackColor) ? Xamarin.Forms.Color.Transparent : Xamarin.Forms.Color.FromHex(BackColor); }
        }

        public Xamarin.Forms.Color ForeColorFormatted
        {
            get { return string.IsNullOrEmpty(ForeColor) ? Xamarin.Forms.Color.FromHex("#696969") : Xamarin.Forms.Color.FromHex(ForeColor); }
        }

        public bool IsVBoxVisible
        {
            get { return !string.IsNullOrEmpty(BackColor); }
        }

        // a line with a quantity stands out from the catalogue
        public Xamarin.Forms.Color RowColor
        {
            get { return Quantity > 0 ? Xamarin.Forms.Color.FromHex("#FFF9C4") : Xamarin.Forms.Color.Transparent; }
        }

        // the picture of the product: the image path and format of P0696/P0697
        public string ImageUrl
        {
            get { return string.Format("{0}{1}{2}", Xamarin.Forms.Application.Current.Properties["IIMGP"], Code, Xamarin.Forms.Application.Current.Properties["IIMGF"]); }
        }

        // the first line text of the MDW custom line view (ViewOID -1) with the line's values
        public string CustomLineData1
        {
            get
            {
                using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery("select Text1 from MDW where ViewOID = -1"))
                {
                    string text = dr.Read() ? dr.GetValueString(0) : null;
                    return text == null ? null : text.Replace("#Item.FormattedSalesPrice#", FormattedSalesPrice).Replace("#Item.FormattedPrice#", FormattedPrice)
                        .Replace("#Item.FormattedBalance#", FormattedBalance).Replace("#Item.FormattedQuantity#", FormattedQuantity)
                        .Replace("#Item.GrandTotal#", FormattedGrandTotal);
                }
            }
        }

        string FormattedUnit(int index)
        {
            if (index >= Units.Count || Units[index].Numerator == 0)
            {
                return null;
            }
            return string.Format("{0} = {1:0.###} {2}", Units[index].Name, Units[index].Denominator / Units[index].Numerator, Units[0].Name);
        }

        // sets a value and tells the bound views of it and of the texts made from it
        void Set<T>(ref T field, T value, params string[] names)
        {
            field = value;
            foreach (string name in names)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public NSProductTransaction()
        {
        }

        // one discount line a discount type, in the order of the types
        public NSProductTransaction(List<npDiscountType> discountTypes)
        {
            if (discountTypes != null)
            {
                foreach (npDiscountType discountType in discountTypes)
                {
                    DiscountLines.Add(new NSProductDiscountLine() { Index = DiscountLines.Count, DiscountType = discountType.OID ?? 0, Code = discountType.Code, Priority = discountType.Priority ?? 0 });
                }
            }
        }

        public void UpdatePropertyBinding(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public NSProductUnit GetUnitByOID(int? unit)
        {
            return Units.Find(x => x.OID == unit);
        }

        // the units the product can be sold in: its base, sales and price units, the units of its barcodes and prices
        public void FillUnits()
        {
            Units.Clear();
            string ownUnits = string.Join(",", new[] { eSalesUnit, sSalesUnit, ePriceUnit, sPriceUnit }.Where(x => x.HasValue).Select(x => x.Value.ToString()));
            string sql = string.Format(@"select u.OID, u.Name, u.Numerator, u.Denominator from ProductUnit u
  where u.OID in (select p.BaseUnit from Product p where p.OID = {0})
     or u.OID in (select p.SalesUnit from Product p where p.OID = {0})
     or u.OID in (select p.PriceUnit from Product p where p.OID = {0})
     or u.OID in (select b.ProductUnit from ProductBar b where b.Product = {0})
     or u.OID in (select pr.Unit from ProductPrice pr where pr.Product = {0}){1}
  order by u.Denominator / u.Numerator, u.OID", Product, ownUnits.Length > 0 ? " or u.OID in (" + ownUnits + ")" : "");
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (dr.Read())
                {
                    int oid = dr.GetValueInt32(0) ?? 0;
                    if (Units.Exists(x => x.OID == oid))
                    {
                        continue;
                    }
                    Units.Add(new NSProductUnit()
                    {
                        OID = oid,
                        Name = dr.GetValueString(1),
                        Numerator = dr.GetValueDouble(2) ?? 1,
                        Denominator = dr.GetValueDouble(3) ?? 1
                    });
                }
            }
            if (Unit == null && Units.Count > 0)
            {
                Unit = GetUnitByOID(eSalesUnit ?? sSalesUnit) ?? Units[0];
            }
        }

        // the serials of the product in stock in the warehouse
        public void FillSerialCount(int warehouse)
        {
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(Amount) from SRBalance where Product = {0} and Warehouse = {1}", Product, warehouse)))
            {
                TotalBalance = dr.Read() ? (dr.GetValueDouble(0) ?? 0) : 0;
            }
        }

        // the base quantity as the readers of saved lines count it; gross = quantity x unit price (without VAT); the discount
        // rates Dis1..Dis8 (or the rates of the discount lines) apply one after the other; VAT on the net amount
        public void CalcItemDiscount()
        {
            BaseQuantity = Unit == null || Unit.Numerator == 0 ? Quantity : Quantity * Unit.Denominator / Unit.Numerator;
            double gross = Quantity * UnitPrice;
            double net = gross;
            double[] rates = { Dis1, Dis2, Dis3, Dis4, Dis5, Dis6, Dis7, Dis8 };
            for (int i = 0; i < rates.Length; i++)
            {
                NSProductDiscountLine line = i < DiscountLines.Count ? DiscountLines[i] : null;
                double rate = rates[i] != 0 || line == null ? rates[i] : line.Rate;
                double discount = net * rate / 100;
                net -= discount;
                if (line != null)
                {
                    line.Rate = rate;
                    line.Total = discount;
                }
            }
            if (IsFree)
            {
                net = 0;
            }
            GrossTotal = gross;
            DiscountTotal = gross - net;
            NetTotal = net;
            VATTotal = net * VAT / 100;
            GrandTotal = NetTotal + VATTotal;
            VATPrice = UnitPrice * (VAT + 100) / 100;
        }
        public string CategoryCode { get; set; }
    }
}

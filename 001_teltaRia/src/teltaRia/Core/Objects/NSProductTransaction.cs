using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace teltaRia.Core.Objects
{
    public class NSProductTransaction : INotifyPropertyChanged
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
        public NSProductTransaction FreeProductAllowedLine { get; set; }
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
        // the texts of an item list's row: the product's name and code
        public string Label1 { get { return Name; } }
        public string Label2 { get { return Code; } }

        public event PropertyChangedEventHandler PropertyChanged;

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

        // gross = quantity x unit price (without VAT); the discount rates Dis1..Dis8 (or the rates of the discount lines)
        // apply one after the other; VAT on the net amount
        public void CalcItemDiscount()
        {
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

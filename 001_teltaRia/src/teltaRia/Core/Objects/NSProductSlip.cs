using System;
using System.Collections.Generic;
using System.Linq;
using teltaRia.Core.Helpers;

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
        public int SpecCode1SelectedIndex { get; set; } = -1;
        public int? Warehouse2 { get; set; }
        public double DiscountTotal { get; set; }
        public double GrossTotal { get; set; }
        public NSCodeNameObject SerialState { get; set; }
        public double HasPoints { get; set; }
        public bool IsGALDAVIKTalep { get; set; }
        public double NetTotal { get; set; }
        public int ProjectCodeIndex { get; set; } = -1;
        public List<raProductTransaction> ProposalItems { get; set; }
        public int SpecCode2SelectedIndex { get; set; } = -1;
        public bool IsWMS { get; set; }
        public List<VATGroup> VATGroupList { get; set; } = new List<VATGroup>();
        public bool AllowNegativeWH { get; set; }
        public List<NSCollection> Collections { get; set; } = new List<NSCollection>();
        public int PaymentMethodIndex { get; set; }
        public List<NSProductTransaction> ReturnItems { get; set; } = new List<NSProductTransaction>();
        public DateTime ShipToDate { get; set; }
        public double SubDiscountTotal { get; set; }
        public double VATTotal { get; set; }
        public int WarehouseIndex { get; set; } = -1;
        public double Dis1 { get; set; }
        public int Dis1OID { get; set; }
        public bool HasCustomLineData { get; set; }
        public double OldGrandTotal { get; set; }
        public int _totalhas { get; set; }
        public List<string> newAddedFreeProducts { get; set; } = new List<string>();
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
        public int WarehouseIndex2 { get; set; } = -1;
        public double _totalham { get; set; }
        public bool IsLoadingSlip { get; set; }
        public int Oid { get; set; }

        public NSProductSlip()
        {
            OID = Guid.NewGuid().ToString();
            RDate = DateTime.Now;
            DueDate = DateTime.Today;
            ShipToDate = DateTime.Today;
            IsNew = true;
        }

        public NSProductSlip(enumSlipType type) : this()
        {
            Type = type;
        }

        // totals of the items, the slip discount Dis1 (a rate on the net total) and the VAT groups; the items' totals are
        // worked out from their quantities, prices and rates each time (the readers of saved slips, the print and the item
        // panel rely on it, whatever calculateItems says)
        public void CalculateSlipTotals(bool calculateItems = false)
        {
            double gross = 0, discount = 0, net = 0, sub = 0;
            var vatGroups = new Dictionary<double, VATGroup>();
            foreach (NSProductTransaction item in Items)
            {
                item.CalcItemDiscount();
                item.SubDiscountTotal = item.NetTotal * Dis1 / 100;
                double itemNet = item.NetTotal - item.SubDiscountTotal;
                gross += item.GrossTotal;
                discount += item.DiscountTotal;
                net += item.NetTotal;
                sub += item.SubDiscountTotal;
                VATGroup group;
                if (!vatGroups.TryGetValue(item.VAT, out group))
                {
                    group = new VATGroup() { Rate = item.VAT };
                    vatGroups.Add(item.VAT, group);
                }
                group.VATBase += itemNet;
                group.Amount += itemNet * item.VAT / 100;
                group.Total = group.VATBase + group.Amount;
            }
            VATGroupList = vatGroups.Values.OrderBy(x => x.Rate).ToList();
            GrossTotal = gross;
            SubDiscountTotal = sub;
            DiscountTotal = discount + sub;
            NetTotal = net - sub;
            VATTotal = VATGroupList.Sum(x => x.Amount);
            GrandTotal = NetTotal + VATTotal;
            FormattedGrossTotal = string.Format("{0:#,##0.00}", GrossTotal);
            FormattedDiscountTotal = string.Format("{0:#,##0.00}", DiscountTotal);
            FormattedSubTotal = string.Format("{0:#,##0.00}", SubDiscountTotal);
            FormattedNetTotal = string.Format("{0:#,##0.00}", NetTotal);
            FormattedVATTotal = string.Format("{0:#,##0.00}", VATTotal);
            FormattedGrandTotal = string.Format("{0:#,##0.00}", GrandTotal);
        }

        // the discount conditions open to the customer on the items, the line discounts of every item, then the slip totals
        public void CalculateDiscounts(bool calculateItems = true, bool calculateTotals = true)
        {
            ApplyDiscountConditions();
            foreach (NSProductTransaction item in Items)
            {
                item.CalcItemDiscount();
            }
            if (calculateTotals)
            {
                CalculateSlipTotals(false);
            }
        }

        // the discounts open to the customer today (Discount, DisCur, DisBr) in their priority: the highest level of a discount
        // whose product criteria are reached gives its rates to the discount lines of the products it names, and its free
        // products as a discount template to choose from (pgDiscountSelection); rates a user changed stay as they are
        void ApplyDiscountConditions()
        {
            if (CurrAcc == null)
            {
                return;
            }
            foreach (NSProductTransaction item in Items)
            {
                foreach (NSProductDiscountLine line in item.DiscountLines.Where(x => x.Discount.HasValue && !x.IsModified))
                {
                    line.Rate = 0;
                    line.Discount = null;
                    line.Given = null;
                }
            }
            DiscountTemplates.RemoveAll(x => !x.IsApplied);
            string sql = string.Format(@"select d.OID, d.Name, d.ObjectRecordType from Discount d
  where (d.Company is null or d.Company = {0}) and d.StartDate <= '{1:yyyy-MM-dd}' and d.EndDate >= '{1:yyyy-MM-dd}' and ifnull(d.IsSet, 0) = 0
    and (d.IsAllCurrAccs = 1 or exists (select * from DisCur c where c.Discount = d.OID and c.CurrAcc = {3}))
    and (not exists (select * from DisBr b where b.Discount = d.OID) or exists (select * from DisBr b where b.Discount = d.OID and b.Branch = {2}))
  order by d.ObjectRecordType, d.DiscountPriority, d.Priority", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID, DateTime.Today,
                (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID, CurrAcc.OID);
            var discounts = new List<Tuple<int, string, enumObjectRecordType>>();
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (dr.Read())
                {
                    discounts.Add(Tuple.Create(dr.GetValueInt32(0).Value, dr.GetValueString(1), (enumObjectRecordType)(dr.GetValueInt32(2) ?? 0)));
                }
            }
            foreach (var discount in discounts)
            {
                foreach (DiscountLevel level in ConditionHelper.GetDiscountLevels(discount.Item1).OrderByDescending(x => x.MinValue))
                {
                    List<DiscountLevelProductCriteria> criterias = ConditionHelper.GetDiscountLevelCriterias(level.OID);
                    bool any = false, all = true;
                    double fold = double.MaxValue;
                    foreach (DiscountLevelProductCriteria criteria in criterias)
                    {
                        double amount = CriteriaAmount(discount.Item3, criteria.Type, criteria.ObjectOID, criteria.RangeType, criteria.RangeUnit).Amount;
                        bool reached = amount > 0 && amount >= criteria.CriteriaValue;
                        any |= reached;
                        all &= reached;
                        if (reached && criteria.CriteriaValue > 0)
                        {
                            fold = Math.Min(fold, Math.Floor(amount / criteria.CriteriaValue));
                        }
                    }
                    if (criterias.Count == 0 || !(level.ConditionOp == enumConditionOperandType.And ? all : any))
                    {
                        continue;
                    }
                    fold = level.Multiplier > 0 && fold != double.MaxValue ? fold * level.Multiplier : 1;
                    foreach (DiscountLevelGiven given in ConditionHelper.GetDiscountLevelGiven(level.OID, -1))
                    {
                        if (given.GivenType == enumGivenType.DiscountRate)
                        {
                            foreach (NSProductTransaction item in CriteriaAmount(discount.Item3, given.ProductType, given.ObjectOID, enumConditionRangeType.Quantity, enumConditionUnit.UsedUnit).Lines.Where(x => !x.IsFree))
                            {
                                NSProductDiscountLine line = item.DiscountLines.Find(x => x.DiscountType == given.DiscountType);
                                if (line != null && !line.IsModified && !line.Discount.HasValue)
                                {
                                    line.Rate = given.GivenValue;
                                    line.Discount = discount.Item1;
                                    line.Given = given.OID;
                                    line.GivenType = given.GivenType;
                                }
                            }
                        }
                        else if (given.GivenType == enumGivenType.FreeProduct && !DiscountTemplates.Exists(x => x.Given == given.OID))
                        {
                            DiscountTemplates.Add(new NSProductSlipDiscountTemplate()
                            {
                                Discount = discount.Item1, Given = given.OID, Fold = fold, DiscountRecordType = discount.Item3, Name = discount.Item2,
                                CriteriaString = ConditionHelper.GetDiscountLevelGivenCriteriaString(given.OID)
                            });
                        }
                    }
                    break;
                }
            }
        }

        // the lines of the slip a criterion names (a product, category, group... by its type) and their amount
        ProductCriteriaLinesAndAmount CriteriaAmount(enumObjectRecordType recordType, enumDiscountMasterType type, int? objectOID, enumConditionRangeType rangeType, enumConditionUnit rangeUnit)
        {
            return ConditionHelper.GetProductCriteriaAmount(recordType, type, type == enumDiscountMasterType.Account ? objectOID : null,
                type == enumDiscountMasterType.Category ? objectOID : null, type == enumDiscountMasterType.AlternativeCategory ? objectOID : null,
                type == enumDiscountMasterType.Specification ? objectOID : null, type == enumDiscountMasterType.CustomGroup ? objectOID : null,
                type == enumDiscountMasterType.AddGroup1 ? objectOID : null, type == enumDiscountMasterType.AddGroup2 ? objectOID : null,
                type == enumDiscountMasterType.AdditionalField ? objectOID : null, null, rangeType, rangeUnit, this);
        }

        // the price of the product for this slip (price entries, price lists; the proposal's price on a slip made from a
        // proposal), without VAT in UnitPrice
        public void ApplyPriceAndVat(NSProductTransaction item)
        {
            ProductPriceAndVAT price = ConditionHelper.GetProductPrice(item, this);
            raProductTransaction proposed = ProposalItems == null ? null : ProposalItems.Find(x => x.Product == item.Product);
            if (proposed != null && !item.IsPriceModified)
            {
                item.UnitPrice = proposed.UnitPrice;
                item.VATPrice = proposed.UnitPrice * ((item.VAT + 100) / 100);
            }
            else if (price != null && !item.IsPriceModified)
            {
                if (price.IsVATInc)
                {
                    item.VATPrice = price.Price;
                    item.UnitPrice = price.Price / ((item.VAT + 100) / 100);
                }
                else
                {
                    item.UnitPrice = price.Price;
                    item.VATPrice = price.Price * ((item.VAT + 100) / 100);
                }
                item.CondPrice = price.ConPrice;
                item.CondQty = price.ConQty;
            }
            item.CalcItemDiscount();
        }

        // a line whose price or discount rate is outside the limits its discount level gives (the detail page marks them)
        public bool HasLimitProblem()
        {
            return Items.Exists(x => x.DiscountLines.Exists(d => d.GivenLimit != null
                && ((d.GivenType == enumGivenType.PriceLimit && (x.UnitPrice < d.Limit1 || x.UnitPrice > d.Limit2))
                    || (d.GivenType == enumGivenType.DiscountLimit && (d.Rate < d.Limit1 || d.Rate > d.Limit2)))));
        }

        // the risk of the current account with this slip: its balance (with the pending slips) plus the slip total
        // against its risk limit and guarantee
        public npRiskInfo IsRisk()
        {
            var ret = new npRiskInfo() { RiskAction = enumRiskAction.None };
            if (CurrAcc == null)
            {
                return ret;
            }
            double[] balance = AppVALVIVIO.odService.GetCurrAccBalanceRisk(CurrAcc, new NSCollection());
            ret.RiskTotalInfo = balance[2];
            ret.RiskTotal = balance[2] + (Type == enumSlipType.SalesReturnInvoice || Type == enumSlipType.SalesReturnDispatch ? -GrandTotal : GrandTotal);
            ret.RiskMaturity = CurrAcc.DelayedMaturityDay ?? 0;
            double limit = CurrAcc.RiskLimit + CurrAcc.Guarantee;
            if (limit <= 0)
            {
                return ret;
            }
            if (Type == enumSlipType.SalesOrder)
            {
                ret.RiskAction = CurrAcc.RiskActionOnSalesOrder;
            }
            else if (Type == enumSlipType.SalesDispatch)
            {
                ret.RiskAction = CurrAcc.RiskActionOnSalesWayBill;
            }
            else if (Type == enumSlipType.SalesInvoice)
            {
                ret.RiskAction = CurrAcc.RiskActionOnSalesInvoice;
            }
            ret.RiskAmount = Math.Max(0, ret.RiskTotal - limit);
            return ret;
        }

        // a check or promissory note taken against the balance stays a risk (at its risk rate) until it is paid
        public static npRiskInfo IsCollectionRisk(NSCurrAcc currAcc, NSCollection collection)
        {
            var ret = new npRiskInfo() { RiskAction = enumRiskAction.None };
            if (currAcc == null || collection == null)
            {
                return ret;
            }
            double[] balance = AppVALVIVIO.odService.GetCurrAccBalanceRisk(currAcc, collection);
            double rate = 0;
            if (collection.Type == enumCollectionType.Check)
            {
                rate = currAcc.CheckRiskRate ?? 100;
            }
            else if (collection.Type == enumCollectionType.PNote)
            {
                rate = currAcc.PNoteRiskRate ?? 100;
            }
            ret.RiskTotalInfo = balance[2];
            ret.RiskTotal = balance[2] - collection.Amount + collection.Amount * rate / 100;
            double limit = currAcc.RiskLimit + currAcc.Guarantee;
            if (limit <= 0 || rate == 0)
            {
                return ret;
            }
            ret.RiskAction = currAcc.RiskActionOnSalesOrder;
            ret.RiskAmount = Math.Max(0, ret.RiskTotal - limit);
            return ret;
        }

        // the optional campaigns of the company and branch open to the current account whose slip criteria fit this slip
        public List<npOptionalCampaign> GetAvailableSetConditions(string condition)
        {
            var ret = new List<npOptionalCampaign>();
            string sql = string.Format(@"select d.OID, d.Code, d.Name, d.DiscountType, d.Style, d.MaxRepForSlip, d.MaxRepForCurrAcc, d.HasSlipCriteria
  from OC d
  where (d.Company is null or d.Company = {0})
    and (not exists (select * from OCBr b where b.OC = d.OID) or exists (select * from OCBr b where b.OC = d.OID and b.Branch = {1}))
    and (not exists (select * from OCCur c where c.OC = d.OID) or exists (select * from OCCur c where c.OC = d.OID and c.CurrAcc = {2})) {3}
  order by d.Code", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID, (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID,
                CurrAcc == null ? -1 : CurrAcc.OID, condition);
            var found = new List<KeyValuePair<npOptionalCampaign, bool>>();
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (dr.Read())
                {
                    found.Add(new KeyValuePair<npOptionalCampaign, bool>(new npOptionalCampaign()
                    {
                        OID = dr.GetValueInt32(0).Value,
                        Code = dr.GetValueString(1),
                        Name = dr.GetValueString(2),
                        DiscountType = dr.GetValueInt32(3),
                        Style = dr.GetValueInt32(4) ?? 0,
                        MaxRepForSlip = dr.GetValueInt32(5) ?? 0,
                        MaxrepForCurrAcc = dr.GetValueInt32(6) ?? 0
                    }, dr.GetValueBool(7) ?? false));
                }
            }
            foreach (var oc in found)
            {
                if (ConditionHelper.IsSlipFit(ConditionHelper.GetOCSlipCriterias(oc.Key.OID, oc.Value), this))
                {
                    ret.Add(oc.Key);
                }
            }
            return ret;
        }

        // the maturity choices of every item: the maturity groups of the discount levels given on its discount lines
        public void FillMaturities(bool keepSelected)
        {
            foreach (NSProductTransaction item in Items)
            {
                var list = new List<MaturityGroupItem>();
                foreach (NSProductDiscountLine line in item.DiscountLines.Where(x => x.Given.HasValue))
                {
                    DiscountLevelGiven given = ConditionHelper.GetDiscountLevelGiven(line.Given.Value);
                    if (given != null && given.MaturityGroup.HasValue)
                    {
                        list.AddRange(AppVALVIVIO.odService.GetMaturityGroup(given.MaturityGroup.Value).Where(m => !list.Exists(x => x.MaturityDay == m.MaturityDay)));
                    }
                }
                item.MaturityList = list.OrderBy(x => x.MaturityDay).ToList();
                if (!keepSelected || (item.MaturityGroup != null && !list.Contains(item.MaturityGroup)))
                {
                    item.MaturityGroup = null;
                }
            }
        }
    }
}

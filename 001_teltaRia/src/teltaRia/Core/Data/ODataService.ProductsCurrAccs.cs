/*
 * Builds product-transaction rows, maturity-group options, quantity rules and current-account
 * records by running SQL text, assembled with String.Format, against
 * AppVALVIVIO.dbService.database. Most product and account queries are scoped to the active
 * company, read from Application.Current.Properties["ACMP"], and several methods also read list
 * and cache entries from the same Properties dictionary. Product rows are priced through
 * ConditionHelper.GetProductPrice after their units are filled. Account balances come from
 * GetCurrAccBalance and GetCurrAccBalanceRisk, which add stored debit and credit to totals from
 * other queries, including GetCurrAccCollectionTotals. Maturity groups are cached in
 * Properties["TMMATGR"] the first time each group is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mobileNSCoreLib.Db;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Loads one product by OID for the active company and returns a priced
        /// NSProductTransaction. It returns null when no row matches.
        /// </summary>
        public NSProductTransaction AddProductTransaction(int product)
        {
            // The "as" cast yields null if the entry is not a List<npDiscountType>, and that value
            // is passed straight to the NSProductTransaction constructor.
            List<npDiscountType> IDFS = Application.Current.Properties["IDFS"] as List<npDiscountType>;

            NSProductTransaction ret = null;

            // The left joins keep the product row even when it has no company-specific extra row,
            // no warehouse with the default code, or no balance; those columns then come back
            // null. Single quotes in the warehouse code are doubled so the value stays inside its
            // SQL literal.
            string cmq = String.Format("select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit," +
                                                            "p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2 " + 
                                                "from Product p " + 
                                                "left join ProductExtra e on (e.Product = p.OID and e.Company = {0} ) " + 
                                                "left join Warehouse w on (w.Code = '{1}' and w.Company = {0}) " + 
                                                "left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) " +
                                                "where (p.Company = {0} or p.Company is null) and p.OID = {2} ",
                                                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                    Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH)).Replace("'", "''"),
                    product);
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                // Only the first row returned is used.
                if (query.Read())
                {
                    // Columns 0, 3, 4 and 5 are read with .Value, so a null OID, VAT rate, sales
                    // unit or price unit throws. The company-specific units, the balance and the
                    // add groups stay nullable.
                    ret = new NSProductTransaction(IDFS) {
                        Product = query.GetValueInt32(0).Value,
                        Code = Convert.ToString(query.GetValueString(1)),
                        Name = Convert.ToString(query.GetValueString(2)).ToUpper(),
                        VAT = query.GetValueDouble(3).Value,
                        sSalesUnit = query.GetValueInt32(4).Value,                        
                        sPriceUnit = query.GetValueInt32(5).Value,
                        eSalesUnit = query.GetValueInt32(6),
                        ePriceUnit = query.GetValueInt32(7),
                        TotalBalance = query.GetValueDouble(8),
                        AddGrp1 = query.GetValueInt32(9),
                        AddGrp2 = query.GetValueInt32(10)                        
                    };

                    // A missing company-specific sales unit falls back to the product-level sales
                    // unit, and the price unit does the same below.
                    if (!ret.eSalesUnit.HasValue)
                        ret.eSalesUnit = ret.sSalesUnit;

                    if (!ret.ePriceUnit.HasValue)
                        ret.ePriceUnit = ret.sPriceUnit;

                    // FillUnits must run before the lookup below, because Find searches ret.Units.
                    // Find returns null when no unit has a matching OID, which leaves Unit null.
                    ret.FillUnits();
                    ret.Unit = ret.Units.Find(v => v.OID == (ret.eSalesUnit.HasValue ? ret.eSalesUnit : ret.sSalesUnit));
                                                
                    // A null condition price leaves UnitPrice and VATPrice at whatever the
                    // constructor set.
                    var condPrice = ConditionHelper.GetProductPrice(ret, null);
                    if (condPrice != null)
                    {
                        // VAT is a percentage. With VAT 18 and a VAT-inclusive price of 118,
                        // UnitPrice becomes 118 / 1.18 = 100. With a VAT-exclusive price of 100,
                        // VATPrice becomes 100 * 1.18 = 118.
                        if (condPrice.IsVATInc)
                        {
                            ret.VATPrice = condPrice.Price;
                            ret.UnitPrice = condPrice.Price / ((ret.VAT + 100) / 100);
                        }
                        else
                        {
                            ret.UnitPrice = condPrice.Price;
                            ret.VATPrice = condPrice.Price * ((ret.VAT + 100) / 100);
                        }
                    }
                    
                    condPrice = null;
                }
            }

            return ret;
        }

        /// <summary>
        /// Does the same as the single-argument overload, but can drop products that fall outside
        /// the account's inclusion or exclusion product lists. It also picks the warehouse for the
        /// balance column by slip type.
        /// </summary>
        public NSProductTransaction AddProductTransaction(int product, bool checkProductListing, enumSlipType type)
        {
            List<npDiscountType> IDFS = Application.Current.Properties["IDFS"] as List<npDiscountType>;

            NSProductTransaction ret = null;

            // Holds extra SQL conditions that are appended after "p.OID = {2}".
            String wer = ""; //where extension

            #region Prepare Where Ext (slip..)
            // The {0} placeholders inside these subqueries are not formatted here. Because wer is
            // concatenated into the format string before String.Format runs, they are filled with
            // the company OID at the same time as the main query.
            if (checkProductListing)
            {
                // An empty CurrAccInPrdList adds no condition. Otherwise the stored text is placed
                // verbatim inside "in ( )", so it must already be a comma-separated list of
                // PrdList OIDs. The product must then appear in at least one of those lists whose
                // Type is 0.
                if (Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                {
                    wer = wer + " and EXISTS (select * from PrLP pl, PrdList pld "
                        + " where (pld.Company is null or pld.Company = {0}) and pld.Type = 0 "
                        + " and pl.PrdList = pld.OID "
                        + " and pl.Product = p.OID "
                        + " and pld.OID in (" + Application.Current.Properties["CurrAccInPrdList"].ToString() + ") "
                        + " ) ";
                }

                // A non-empty CurrAccOutPrdList excludes the product if it appears in any of the
                // listed PrdList rows whose Type is 1.
                if (Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                {
                    wer = wer + " and NOT EXISTS (select * from PrLP pl, PrdList pld "
                        + " where (pld.Company is null or pld.Company = {0}) and pld.Type = 1 "
                        + " and pl.PrdList = pld.OID "
                        + " and pl.Product = p.OID "
                        + " and pld.OID in (" + Application.Current.Properties["CurrAccOutPrdList"].ToString() + ") "
                        + " ) ";
                }
            }

            // Sales orders take the warehouse code from parameter "P0101", and every other slip
            // type uses the default-warehouse parameter. This changes only which WHBalance amount
            // fills TotalBalance.
            String defAmountWH = "";
            if (type == enumSlipType.SalesOrder) 
            {
                defAmountWH = Convert.ToString(ParamHelper.GetParameterValue("P0101"));
            }
            else
            {
                defAmountWH = Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH));
            }
            #endregion

            // The query matches the single-argument overload, with wer appended to the where
            // clause.
            String cmq = String.Format("select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit," +
                                                            "p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2 " +
                                                "from Product p " +
                                                "left join ProductExtra e on (e.Product = p.OID and e.Company = {0} ) " +
                                                "left join Warehouse w on (w.Code = '{1}' and w.Company = {0}) " +
                                                "left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) " +
                                                "where (p.Company = {0} or p.Company is null) and p.OID = {2} " + wer,
                                                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                                                defAmountWH.Replace("'", "''"),
                                                product);


            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                // A product removed by the list conditions returns no row, so the method returns
                // null.
                if (query.Read())
                {
                    // From here the row mapping, unit fallback, unit lookup and VAT pricing repeat
                    // the single-argument overload step for step.
                    ret = new NSProductTransaction(IDFS) {
                        Product = query.GetValueInt32(0).Value,
                        Code = Convert.ToString(query.GetValueString(1)),
                        Name = Convert.ToString(query.GetValueString(2)).ToUpper(),
                        VAT = query.GetValueDouble(3).Value,
                        sSalesUnit = query.GetValueInt32(4).Value,
                        sPriceUnit = query.GetValueInt32(5).Value,
                        eSalesUnit = query.GetValueInt32(6),
                        ePriceUnit = query.GetValueInt32(7),
                        TotalBalance = query.GetValueDouble(8),
                        AddGrp1 = query.GetValueInt32(9),
                        AddGrp2 = query.GetValueInt32(10)
                    };

                    if (!ret.eSalesUnit.HasValue)
                        ret.eSalesUnit = ret.sSalesUnit;

                    if (!ret.ePriceUnit.HasValue)
                        ret.ePriceUnit = ret.sPriceUnit;

                    ret.FillUnits();
                    ret.Unit = ret.Units.Find(v => v.OID == (ret.eSalesUnit.HasValue ? ret.eSalesUnit : ret.sSalesUnit));

                    var condPrice = ConditionHelper.GetProductPrice(ret, null);
                    if (condPrice != null)
                    {
                        if (condPrice.IsVATInc)
                        {
                            ret.VATPrice = condPrice.Price;
                            ret.UnitPrice = condPrice.Price / ((ret.VAT + 100) / 100);
                        }
                        else
                        {
                            ret.UnitPrice = condPrice.Price;
                            ret.VATPrice = condPrice.Price * ((ret.VAT + 100) / 100);
                        }
                    }

                    condPrice = null;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the items of a maturity group. Each group is loaded from the database only once
        /// and then served from the list cached in Properties["TMMATGR"].
        /// </summary>
        public List<MaturityGroupItem> GetMaturityGroup(int OID)
        {
            List<MaturityGroupItem> ret = new List<MaturityGroupItem>();

            // Creates the cache list on the first call so that the Find below always has a list to
            // search.
            if(Application.Current.Properties["TMMATGR"] == null)
                Application.Current.Properties["TMMATGR"] = new List<NSMaturityGroup>();

            List<NSMaturityGroup> dataList = Application.Current.Properties["TMMATGR"] as List<NSMaturityGroup>;

            // On a cache hit the items are copied into a new list, so adding to or removing from
            // the returned list leaves the cache unchanged. The item objects themselves are shared
            // with the cache.
            NSMaturityGroup resultList = dataList.Find(o => o.Oid == OID);
            if(resultList != null)
            {
                foreach(MaturityGroupItem o in resultList.Items)
                {
                    ret.Add(o);
                }
            }
            else
            {
                // The cache entry is added before the query runs. A group with no rows is
                // therefore cached with an empty item list and is never queried again.
                NSMaturityGroup resulset = new NSMaturityGroup();
                resulset.Oid = OID;
                resulset.Items = new List<MaturityGroupItem>();
                dataList.Add(resulset);

                using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Maturity, DiscountRate, DiscountType from MaturityGroupItem where MaturityGroup = {0}", OID)))
                {                    
                    while (query.Read())
                    {
                        // MaturityDay is read with .Value, so a null Maturity column throws.
                        // DiscountRate and DiscountType stay nullable.
                        MaturityGroupItem m = new MaturityGroupItem
                                                    {
                                                        MaturityDay = query.GetValueInt32(0).Value,
                                                        DiscountRate = query.GetValueDouble(1),
                                                        DiscountType = query.GetValueInt32(2)
                                                    };

                        // The display name puts the date in dd.MM.yyyy form and the day count in
                        // parentheses when MaturityDate is set, and otherwise shows only the day
                        // count. The discount suffix appears only for a rate above 0. For example,
                        // a rate of 2.5 renders as "[ %2.5 ]" because the 0.#### format drops
                        // trailing zeros.
                        if (m.MaturityDate != null)
                            m.Name = String.Format("{0:dd.MM.yyyy}", m.MaturityDate) + " (" + m.MaturityDay + " gün) " + ((m.DiscountRate ?? 0) > 0 ? "[ %" + String.Format("{0:0.####}", m.DiscountRate) + " ]" : "");
                        else
                            m.Name = m.MaturityDay + " gün " + ((m.DiscountRate ?? 0) > 0 ? "[ %" + String.Format("{0:0.####}", m.DiscountRate) + " ]" : "");

                        // The same item object goes into both the cached entry and the returned
                        // list.
                        resulset.Items.Add(m);

                        ret.Add(m);
                    }                                        
                }
            }

            return ret;            
        }

        /// <summary>
        /// Sums the remaining quantities of the account's pending order items for the product,
        /// converted by the ratio of the given unit.
        /// </summary>
        public double GetProductPendingOrderQty(int product, int currAcc, int unit)
        {
            double ret = 0;

            // The ProductUnit row is fixed by OID and not joined to the order item, so every
            // RemainQty is scaled by the same ratio. For example, RemainQty 10 with Numerator 12
            // and Denominator 1 adds 120. With no matching items SUM yields null, and the method
            // returns 0.
            String cmq = String.Format("select sum((d.RemainQty * pu.Numerator) / pu.Denominator )" + 
                                        "from POrderItem d, " + 
                                        " ProductUnit pu " + 
                                        " where d.CurrAcc = {0} " + 
                                        "   and d.Product = {1} " + 
                                        "   and pu.OID = {2} ", currAcc, product, unit);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    if (query.GetValueDouble(0) != null)
                      ret = (double)query.GetValueDouble(0);
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads milliemes and carat from the product's company-specific extra row, and returns
        /// zeros when there is no row.
        /// </summary>
        public NSMilAndCarat GetProductExtraMilAndCarat(int OID)
        {
            NSMilAndCarat mc = new NSMilAndCarat { Millienes = 0, Carat = 0 };

            String cmq = String.Format("select Milliemes, Carat from ProductExtra where Product = {0} and Company = {1}", OID, ((NSCompany)Application.Current.Properties["ACMP"]).OID);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                // When several rows match, the last one read wins. A null column throws because of
                // .Value.
                while (query.Read())
                {
                    mc.Millienes = query.GetValueDouble(0).Value;
                    mc.Carat = query.GetValueDouble(1).Value;                    
                }
            }

            return mc;
        }

        /// <summary>
        /// Returns the product's minimum sales quantity and sales fold, with both set to 0 when no
        /// product row matches the OID and company.
        /// </summary>
        public NSProductQtyQuata GetProductQtyQuata(int OID)
        {
            NSProductQtyQuata pqq = new NSProductQtyQuata {Min = 0, Fold = 0};

            String cmq = String.Format("select MinSalesQuantity, SalesFold from Product where OID = {0} and (Company is null or Company = {1})", OID, ((NSCompany)Application.Current.Properties["ACMP"]).OID);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                // The last matching row wins, and a null column throws because of .Value.
                while (query.Read())
                {
                    pqq.Min = query.GetValueDouble(0).Value;
                    pqq.Fold = query.GetValueDouble(1).Value;
                }
            }

            return pqq;
        }

        /// <summary>
        /// Looks up quantity rules in MDW rows for one view, matched by product code and unit name.
        /// </summary>
        public NSProductQtyQuata GetProductQtyQuataMDW(int mdwOID, string productCode, string unitName)
        {
            // When no row matches, Min stays 0 and Fold stays 999999, while Add1 and Add2 keep
            // their default values.
            NSProductQtyQuata pqq = new NSProductQtyQuata { Min = 0, Fold = 999999 };

            // A null code or unit name formats as an empty string, so the query then matches rows
            // whose Text1 or Text2 is ''. Quotes are doubled to keep each value inside its
            // literal.
            String cmq = String.Format("select Numeric1, Numeric2, Numeric3, Numeric4 from MDW where ViewOID = {0} and Text1='{1}' and Text2='{2}'", mdwOID, productCode?.Replace("'", "''"), unitName?.Replace("'", "''"));

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                // The last matching row wins, and all four numeric columns must be non-null.
                while (query.Read())
                {
                    pqq.Min = query.GetValueDouble(0).Value;
                    pqq.Fold = query.GetValueDouble(1).Value;
                    pqq.Add1 = query.GetValueDouble(2).Value; 
                    pqq.Add2 = query.GetValueDouble(3).Value; 
                }
            }

            return pqq;
        }

        /// <summary>
        /// Lists the active company's current accounts, leaving out every account that has a
        /// DistributorMainCustomer set.
        /// </summary>
        public List<npIDName> GetCurrAccList()
        {
            List<npIDName> ret = new List<npIDName>();

            String cmq = String.Format("select OID, Code, Name from CurrAcc where Company = {0} and DistributorMainCustomer is null ", ((NSCompany)Application.Current.Properties["ACMP"]).OID);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                while (query.Read())
                {
                    ret.Add(new npIDName {
                        OID = query.GetValueInt32(0).Value,
                        Code = query.GetValueString(1),
                        Name = query.GetValueString(2)                        
                    });
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads one current account by OID together with its balance row. It returns null when no
        /// account row exists.
        /// </summary>
        public NSCurrAcc GetCurrAcc(int OID)
        {
            NSCurrAcc ret = null;

            // Unlike the other account queries, this one has no company filter on c. The balance
            // join matches on the account's own company, and the column order here must stay in
            // step with the indexes read below.
            String cmq = String.Format("select c.Code, c.Name, c.ShortName, " +
                                                "c.Type, c.Category, c.AlternativeCategory, " + 
                                                "c.Address1, c.Address2, c.ZipCode, c.Country, c.Province, c.District, c.Latitude, c.Longitude, " +
                                                "c.Email, c.PhoneNumber, c.PhoneNumber2, c.FaxNumber, c.MobilePhoneNumber, c.ContactPerson, c.WebUrl, " +
                                                "c.TaxType, c.TaxOffice, c.TaxNumber, c.IdentificationNo, c.TAPDKNo, " +
                                                "c.DefaultDueDay, c.DistributorMainCustomer, " + 
                                                "c.DistributorDiscountMethod, c.AccountSettlementType, c.DefaultPaymentMethod, " +
                                                "c.Barcode, c.LockType, c.IsEInvoiceUser, " + 
                                                //Risk
                                                "c.RiskLimit, c.Guarantee, c.DelayedMaturityDay, c.DelayedMaturityAmount, c.RiskActionOnSalesOrder, c.RiskActionOnSalesWayBill, c.RiskActionOnSalesInvoice, c.CheckRiskRate, c.CheckEndRiskRate, c.PNoteRiskRate, c.PNoteEndRiskRate, c.PendingOrderRiskRate, " +
                                                //Balance
                                                "b.Debit, b.Credit, " +
                                                "c.DefaultCurr, c.CustomCode1, c.CustomCode2, c.CustomCode3, c.CustomCode4, c.CustomCode5, c.CustomCode6, c.CustomCode7, c.CustomCode8, c.CustomCode9, c.CustomCode10, c.AddGrp1, c.AddGrp2, c.TaxOfficeID, c.CMAccount " +
                                                " from CurrAcc c " + 
                                                "left join CurrAccBalance b on (b.CurrAcc = c.OID and b.Company = c.Company) " + 
                                                "where c.OID = {0} ", OID);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {                
                // If several rows come back, for example several balance rows, the last one read
                // replaces the earlier ones.
                while (query.Read())
                {                    
                    // RiskLimit, Guarantee, Debit and Credit become 0 when null, and CMAccount
                    // becomes false. IsEInvoiceUser uses .Value and so requires a non-null column.
                    // Integer columns for enum fields are converted with Enum.ToObject.
                    ret = new NSCurrAcc {
                                            OID = OID,
                                            Code = query.GetValueString(0),
                                            Name = query.GetValueString(1),
                                            ShortName = query.GetValueString(2),
                                            Type = (enumCurrAccType)Enum.ToObject(typeof(enumCurrAccType), query.GetValueInt32(3)),
                                            Category = query.GetValueInt32(4),
                                            AlternativeCategory = query.GetValueInt32(5),
                                            Address1 = query.GetValueString(6),
                                            Address2 = query.GetValueString(7),
                                            ZipCode = query.GetValueString(8),
                                            Country = query.GetValueString(9),
                                            Province = query.GetValueString(10),
                                            District = query.GetValueString(11),
                                            Latitude = query.GetValueDouble(12),
                                            Longitude = query.GetValueDouble(13),
                                            EMail = query.GetValueString(14),
                                            PhoneNumber = query.GetValueString(15),
                                            PhoneNumber2 = query.GetValueString(16),
                                            FaxNumber = query.GetValueString(17),
                                            MobilePhoneNumber = query.GetValueString(18),
                                            ContactPerson = query.GetValueString(19),
                                            WebUrl = query.GetValueString(20),
                                            TaxType = (enumCurrAccLegalType)Enum.ToObject(typeof(enumCurrAccLegalType), query.GetValueInt32(21)),
                                            TaxOffice = query.GetValueString(22),
                                            TaxNumber = query.GetValueString(23), 
                                            IdentificationNo = query.GetValueString(24), 
                                            TAPDKNo = query.GetValueString(25),
                                            DefaultDueDay = query.GetValueInt32(26),
                                            DistributorMainCustomer = query.GetValueInt32(27),
                                            DistributorDiscountMethod = (enumDistributorDiscountMethod)Enum.ToObject(typeof(enumDistributorDiscountMethod), query.GetValueInt32(28)),
                                            AccountSettlementType = (enumCurrAccSettlementType)Enum.ToObject(typeof(enumCurrAccSettlementType), query.GetValueInt32(29)),
                                            DefaultPaymentMethod = (enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), query.GetValueInt32(30)),
                                            Barcode = query.GetValueString(31),
                                            LockType = (enumCurrAccLockType)Enum.ToObject(typeof(enumCurrAccLockType), query.GetValueInt32(32)),
                                            IsEInvoiceUser = query.GetValueBool(33).Value,
                                            //Risk
                                            RiskLimit = query.GetValueDouble(34) == null ? 0 : (double)query.GetValueDouble(34),
                                            Guarantee = query.GetValueDouble(35) == null ? 0 : (double)query.GetValueDouble(35),
                                            DelayedMaturityDay = query.GetValueInt32(36),
                                            DelayedMaturityAmount = query.GetValueDouble(37),
                                            RiskActionOnSalesOrder = (enumRiskAction)Enum.ToObject(typeof(enumRiskAction), query.GetValueInt32(38)),
                                            RiskActionOnSalesWayBill = (enumRiskAction)Enum.ToObject(typeof(enumRiskAction), query.GetValueInt32(39)),
                                            RiskActionOnSalesInvoice = (enumRiskAction)Enum.ToObject(typeof(enumRiskAction), query.GetValueInt32(40)),
                                            CheckRiskRate = query.GetValueDouble(41),
                                            CheckEndRiskRate = query.GetValueDouble(42),
                                            PNoteRiskRate = query.GetValueDouble(43),
                                            PNoteEndRiskRate = query.GetValueDouble(44),
                                            PendingOrderRiskRate = query.GetValueDouble(45),
                                            //Balance
                                            Debit = query.GetValueDouble(46) == null ? 0 : (double)query.GetValueDouble(46),
                                            Credit = query.GetValueDouble(47) == null ? 0 : (double)query.GetValueDouble(47),
                                            DefaultCurr = query.GetValueInt32(48),
                                            CustomCode1 = query.GetValueString(49),
                                            CustomCode2 = query.GetValueString(50),
                                            CustomCode3 = query.GetValueString(51),
                                            CustomCode4 = query.GetValueString(52),
                                            CustomCode5 = query.GetValueString(53),
                                            CustomCode6 = query.GetValueString(54),
                                            CustomCode7 = query.GetValueDouble(55),
                                            CustomCode8 = query.GetValueDouble(56),
                                            CustomCode9 = query.GetValueDouble(57),
                                            CustomCode10 = query.GetValueDateTime(58),
                                            AddGroup1 = query.GetValueInt32(59),
                                            AddGroup2 = query.GetValueInt32(60),
                                            TaxOfficeID = query.GetValueString(61),
                                            CMAccount = query.GetValueBool(62) == null ? false : query.GetValueBool(62).Value
                    };
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the OID of the last row read among the accounts in the given category, or -1
        /// when none match. It filters only by category, without a company condition or ordering.
        /// </summary>
        public int GetFirstCurrAccByCategory(int category)
        {
            int ret = -1;

            String cmq = String.Format("select OID from CurrAcc where Category = {0} ", category);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                while (query.Read())
                {
                    ret = query.GetValueInt32(0).Value;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns a three-element array: index 0 is stored debit plus sales totals, index 1 is
        /// stored credit plus collection and return totals, and index 2 is their difference. For
        /// example, Debit 1000, sales 200, Credit 300, collections 100 and returns 50 give 1200,
        /// 450 and 750.
        /// </summary>
        public double[] GetCurrAccBalance(NSCurrAcc currAcc)
        {
            double[] ret = new double[3];

            ret[0] = currAcc.Debit + GetCurrAccSalesTotals(currAcc.OID);
            // Collections are summed for the distributor main customer when one is set, and for
            // the account itself otherwise. Returns always use the account's own OID.
            ret[1] = currAcc.Credit + (GetCurrAccCollectionTotals(currAcc.DistributorMainCustomer.HasValue ? currAcc.DistributorMainCustomer.Value : currAcc.OID) +                                        
                                       GetCurrAccReturnTotals(currAcc.OID));
            ret[2] = ret[0] - ret[1];

            return ret;
        }

        /// <summary>
        /// Works like GetCurrAccBalance, but collections come from GetCurrAccCollectionTotalsRisk,
        /// which receives the given collection's OID as a string.
        /// </summary>
        public double[] GetCurrAccBalanceRisk(NSCurrAcc currAcc, NSCollection collection)
        {
            double[] ret = new double[3];

            ret[0] = currAcc.Debit + GetCurrAccSalesTotals(currAcc.OID);            
            ret[1] = currAcc.Credit + (GetCurrAccCollectionTotalsRisk((currAcc.DistributorMainCustomer.HasValue ? 
                                                                currAcc.DistributorMainCustomer.Value : currAcc.OID), collection.OID.ToString()) +
                                                                GetCurrAccReturnTotals(currAcc.OID));
            ret[2] = ret[0] - ret[1];

            return ret;
        }

        /// <summary>
        /// Returns the category's OID and name. A null category gives the not-available label with
        /// OID left at its default, and an unknown OID keeps that OID with the not-available label
        /// as its name.
        /// </summary>
        public npIDName GetCurrAccCategory(int? category)
        {
            npIDName ret = new npIDName { Name = AppLocalization.LBL_NA };

            if (category == null)
                return ret;

            ret.OID = (int)category;

            String cmq = String.Format("select Name from CurrAccCategory where OID = {0}", category);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    ret.Name = query.GetValueString(0);
                }
            }

            return ret;
        }

        /// <summary>
        /// Takes the OID as text and compares it inside quotes. OID and Name are overwritten only
        /// when a row is found, so a miss returns the not-available label.
        /// </summary>
        public npIDName GetCurrAccCategoryByOid(String Oid)
        {
            npIDName ret = new npIDName { Name = AppLocalization.LBL_NA };

            String cmq = String.Format("select OID, Name from CurrAccCategory where OID = '{0}'", Oid?.Replace("'", "''"));

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    ret.OID = query.GetValueInt32(0).Value;
                    ret.Name = query.GetValueString(1);
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks a category up by exact name. On a miss the OID stays at its default and the name
        /// is the not-available label.
        /// </summary>
        public npIDName GetCurrAccCategoryByName(String name)
        {
            npIDName ret = new npIDName { Name = AppLocalization.LBL_NA };

            String cmq = String.Format("select OID, Name from CurrAccCategory where Name = '{0}'", name?.Replace("'", "''"));

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    ret.OID = query.GetValueInt32(0).Value;
                    ret.Name = query.GetValueString(1);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns only the category name, falling back to the not-available label for a null or
        /// unknown category.
        /// </summary>
        public String GetCurrAccCategoryName(int? category)
        {
            String ret = AppLocalization.LBL_NA;

            if (category == null)
                return ret;

            String cmq = String.Format("select Name from CurrAccCategory where OID = {0}", category);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    ret = query.GetValueString(0);
                }
            }

            return ret;
        }

        /// <summary>
        /// Works like GetCurrAccCategoryName, but reads from the alternative category table.
        /// </summary>
        public String GetCurrAccAltCategoryName(int? category)
        {
            String ret = AppLocalization.LBL_NA;

            if (category == null)
                return ret;

            String cmq = String.Format("select Name from CurrAccAltCategory where OID = {0}", category);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    ret = query.GetValueString(0);
                }
            }

            return ret;
        }

        /// <summary>
        /// Totals the account's unsent collections, converted by exchange rate, and adds the grand
        /// totals of unsent, non-canceled product slips with Type 10 and PaymentMethod 0.
        /// </summary>
        public double GetCurrAccCollectionTotals(int currAcc)
        {
            double ret = 0;

            // Each collection is multiplied by its ExRate before summing. For example, 100 at rate
            // 1.5 contributes 150, and a null sum leaves ret at 0.
            String cmq = String.Format("select SUM(Amount * ExRate) as TotalAmount from ECollection where CurrAcc = {0} and IsSend = 0", currAcc);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    if (query.GetValueDouble(0) != null)
                        ret = (double)query.GetValueDouble(0);
                }
            }


            // Adds to the collection total rather than replacing it. A matching slip with
            // GrandTotal 200 would raise 150 to 350.
            cmq = String.Format("select SUM(GrandTotal) as TotalAmount from EProductSlip where CurrAcc = {0} and IsSend = 0 and Type = 10 and IsCanceled = 0 and PaymentMethod = 0", currAcc);

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(cmq))
            {
                if (query.Read())
                {
                    if (query.GetValueDouble(0) != null)
                        ret += (double)query.GetValueDouble(0);
                }
            }

            return ret;
        }

    }
}

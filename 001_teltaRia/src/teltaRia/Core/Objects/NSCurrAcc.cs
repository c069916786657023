/*
 * An account record whose methods read the local database through AppVALVIVIO.dbService.
 * IsNewPoint counts ECurrAcc rows that carry this OID. GetLocation prefers the record's own
 * coordinates and otherwise reads ECurrAccLocation. GetMaturity walks the account's open
 * transactions, using two parameters from ParamHelper and collection totals from
 * AppVALVIVIO.odService, to decide whether an overdue-payment warning applies. The methods share
 * no state beyond the record's properties, so they can be called in any order.
 */
using System;
using mobileNSCoreLib.Db;
using teltaRia.Core.Helpers;

namespace teltaRia.Core.Objects
{
    public class NSCurrAcc
    {
        public int OID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public enumCurrAccType Type { get; set; }
        public int? Category { get; set; }
        public int? AlternativeCategory { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string Province { get; set; }
        public string District { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string EMail { get; set; }
        public string PhoneNumber { get; set; }
        public string PhoneNumber2 { get; set; }
        public string FaxNumber { get; set; }
        public string MobilePhoneNumber { get; set; }
        public string ContactPerson { get; set; }
        public string WebUrl { get; set; }
        public enumCurrAccLegalType TaxType { get; set; }
        // 1 when the account is a firm (a company of any kind), 0 for a person
        public int hasFirm
        {
            get { return (TaxType == enumCurrAccLegalType.Individual || TaxType == enumCurrAccLegalType.ForeignIndividual) ? 0 : 1; }
        }
        public string TaxOffice { get; set; }
        public string TaxNumber { get; set; }
        public string IdentificationNo { get; set; }
        public string TAPDKNo { get; set; }
        public int? DefaultDueDay { get; set; }
        public int? DistributorMainCustomer { get; set; }
        public enumDistributorDiscountMethod DistributorDiscountMethod { get; set; }
        public enumCurrAccSettlementType AccountSettlementType { get; set; }
        public enumProductSlipPaymentMethod DefaultPaymentMethod { get; set; }
        public string Barcode { get; set; }
        public enumCurrAccLockType LockType { get; set; }
        public bool IsEInvoiceUser { get; set; }
        public double RiskLimit { get; set; }
        public double Guarantee { get; set; }
        public int? DelayedMaturityDay { get; set; }
        public double? DelayedMaturityAmount { get; set; }
        public enumRiskAction RiskActionOnSalesOrder { get; set; }
        public enumRiskAction RiskActionOnSalesWayBill { get; set; }
        public enumRiskAction RiskActionOnSalesInvoice { get; set; }
        public double? CheckRiskRate { get; set; }
        public double? CheckEndRiskRate { get; set; }
        public double? PNoteRiskRate { get; set; }
        public double? PNoteEndRiskRate { get; set; }
        public double? PendingOrderRiskRate { get; set; }
        public double Debit { get; set; }
        public double Credit { get; set; }
        public int? DefaultCurr { get; set; }
        public string CustomCode1 { get; set; }
        public string CustomCode2 { get; set; }
        public string CustomCode3 { get; set; }
        public string CustomCode4 { get; set; }
        public string CustomCode5 { get; set; }
        public string CustomCode6 { get; set; }
        public double? CustomCode7 { get; set; }
        public double? CustomCode8 { get; set; }
        public double? CustomCode9 { get; set; }
        public DateTime? CustomCode10 { get; set; }
        public int? AddGroup1 { get; set; }
        public int? AddGroup2 { get; set; }
        public string TaxOfficeID { get; set; }
        public bool CMAccount { get; set; }
        public string A1 { get; set; }
        public string A2 { get; set; }
        public string A3 { get; set; }
        public string A4 { get; set; }
        public string A5 { get; set; }
        public string A6 { get; set; }

        /// <summary>
        /// Returns true when ECurrAcc already has at least one row with this OID. Returns false
        /// when the count is zero or the query yields no row.
        /// </summary>
        public bool IsNewPoint()
        {
            bool result = false;

            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select count(*) as lnt from ECurrAcc where OID = {0}", OID)))
            {
                if (dr.Read())
                {
                    if (dr.GetValueInt32(0) > 0)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// deletedCollection is subtracted from the service's collection totals and
        /// updatedCollection is added to them, so a pending edit is counted before it is saved.
        /// When DelayedMaturityAmount is null or not positive, the defaults set below are returned
        /// unchanged and HasInfo stays false.
        /// </summary>
        public CurrAccMaturityValues GetMaturity(enumSlipType slipType, double deletedCollection, double updatedCollection = 0)
        {
            CurrAccMaturityValues expiry = new CurrAccMaturityValues();
            expiry.IsWarn = false;
            expiry.AvgMaturityDay = 0;
            expiry.MaturityAmount = 0;
            expiry.RequiredMinCollection = 0;
            expiry.DocCount = 0;
            expiry.HasInfo = false;
            expiry.IsAvg = true;

            int DelayedMaturityDays = 0;
            if (DelayedMaturityDay != null)
                DelayedMaturityDays = DelayedMaturityDay.Value;

            double DelayedAmount = 0;
            if (DelayedMaturityAmount != null)
                DelayedAmount = Convert.ToDouble(DelayedMaturityAmount);

            // The whole calculation runs only for a positive amount threshold, so a threshold of
            // zero means the account is never warned.
            if (DelayedAmount > 0)
            {
                expiry.HasInfo = true;
                string ftr = "";

                // The chosen column is used both as EDate and as the sort key. A P0125 value of
                // "02" switches it from DueDate to ActualDate.
                string dateColumn = "DueDate";
                if (ParamHelper.GetStringParameterValue("P0125") == "02")
                    dateColumn = "ActualDate";
                DateTime today = DateTime.Today;

                // A P0121 value of "02" selects the day-based check. Any other value keeps the
                // average-based check.
                bool expiryCalcMethod = true;
                if (ParamHelper.GetStringParameterValue("P0121") == "02")
                    expiryCalcMethod = false;
                expiry.IsAvg = expiryCalcMethod;

                //tahsilat onaysýz satýþlara yanýyor.
                double settlementTotal = AppVALVIVIO.odService.GetCurrAccCollectionTotals(OID) - deletedCollection + updatedCollection;

                double collectionTotals = 0;
                double amountTotals = 0;
                double totalCumulativeMaturity = 0;
                double totalDelayedMaturity = 0;
                // Reads incoming rows (IO = 1) for this account that have a positive SettAmount,
                // oldest first by the chosen date column.
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select u.{1} as EDate, u.IO, u.SettAmount, u.OID, u.DueDate from " +
                                        "CurrAccTrUnC u where u.CurrAcc = {0} " +
                                        "  and u.IO = 1 " +
                                        "  and u.SettAmount > 0 " + ftr + "order by u.{1}", OID, dateColumn) ))
                {
                    while (dr.Read())
                    {
                        double SettAmount = Convert.ToDouble(dr.GetValueDouble(2));
                        // Doubling single quotes keeps the OID valid inside the quoted SQL literal
                        // used by the two usage queries below.
                        string transactionOid = (dr.GetValueString(3) ?? "").Replace("'", "''");
                        // Unsent usage is taken off the row's amount twice over: first where this
                        // transaction is the target, then where it is the source. The remainder is
                        // the amount that is still open.
                        using (IDbQuery drTempSend = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select SUM(Amount) as LTN from ECurrAccTransactionUsage " +
                            "where TargetOID = '{0}' and IsSend = 0", transactionOid)))
                        {
                            if (drTempSend.Read())
                            {
                                if (drTempSend.GetValueDouble(0) != null)
                                    SettAmount -= Convert.ToDouble(drTempSend.GetValueDouble(0));
                            }
                        }

                        using (IDbQuery drTempIsSend = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select SUM(Amount) as LTN from ECurrAccTransactionUsage " +
                            "where SourceOID = '{0}' and IsSend = 0", transactionOid)))
                        {
                            if (drTempIsSend.Read())
                            {
                                if (drTempIsSend.GetValueDouble(0) != null)
                                    SettAmount -= Convert.ToDouble(drTempIsSend.GetValueDouble(0));
                            }
                        }

                        // The age is counted in days from the chosen date to today, and it is
                        // negative for future dates. For example, a row dated 12 days ago gives
                        // 12.
                        TimeSpan diff = DateTime.Today - dr.GetValueDateTime(0).Value;
                        //tahsilat yapýlabilir 
                        if (diff.TotalDays >= DelayedMaturityDays && SettAmount >= DelayedAmount)
                        {
                            collectionTotals += Convert.ToDouble(SettAmount);
                            expiry.DocCount += 1;
                        }

                        //toplam vadesi geçmiþ ise
                        if (dr.GetValueDateTime(0) < DateTime.Today)
                        {
                            // The amount-times-days weight makes larger overdue amounts pull the
                            // average harder.
                            amountTotals += SettAmount;
                            totalCumulativeMaturity += SettAmount * diff.TotalDays;
                        }

                        // toplam tarihi geçmiþ ia
                        if (dr.GetValueDateTime(4) < DateTime.Today)
                        {
                            diff = DateTime.Today - dr.GetValueDateTime(4).Value;
                            expiry.DMaturityAmount += SettAmount;
                            totalDelayedMaturity += SettAmount * diff.TotalDays;
                        }

                    }
                }

                // This is the weighted average of days past due. For example, 100 overdue 10 days
                // and 300 overdue 30 days give (1000 + 9000) / 400 = 25.
                if (expiry.DMaturityAmount > 0)
                    expiry.DMaturityDay = Convert.ToInt32(totalDelayedMaturity / expiry.DMaturityAmount);

                //true ise ortalama vadeden, false ise vade gününe göre uyarmaktadýr
                //vade gününe göre
                if (!expiryCalcMethod)
                {
                    // tahsilat oraný yeterli deðil ise
                    if (collectionTotals > 0 && AppVALVIVIO.odService.GetCurrAccCollectionSettTotals(OID) - deletedCollection + updatedCollection < collectionTotals)
                    {
                        expiry.IsWarn = true;
                        expiry.MaturityAmount = amountTotals;
                        expiry.RequiredMinCollection = collectionTotals;
                        expiry.AvgMaturityDay = DelayedMaturityDays;
                    }
                }
                //ortalama vadeye göre
                else
                {
                    if (amountTotals > 0)
                    {
                        // This is the amount-weighted average age. For example, 200 at 20 days and
                        // 200 at 40 days give 12000 / 400 = 30. Convert.ToInt32 rounds to the
                        // nearest integer.
                        int avgDayCurrAcc = Convert.ToInt32(totalCumulativeMaturity / amountTotals);

                        // All three conditions must hold: the threshold amount does not exceed the
                        // overdue total, the average age reaches the threshold days, and the
                        // adjusted collection total stays below the overdue total.
                        if (DelayedAmount <= amountTotals &&
                            DelayedMaturityDays <= avgDayCurrAcc && settlementTotal < amountTotals)
                        {
                            expiry.IsWarn = true;
                            expiry.MaturityAmount = amountTotals;
                            expiry.RequiredMinCollection = collectionTotals;
                            expiry.AvgMaturityDay = avgDayCurrAcc;
                        }

                    }
                }
            }

            return expiry;

        }

        /// <summary>
        /// Returns null when neither the record nor ECurrAccLocation supplies coordinates.
        /// </summary>
        public NSLocation GetLocation()
        {
            NSLocation result = null;
            bool hasLocation = false;

            if (Latitude != null && Longitude != null)
            {
                // Only the latitude is tested, so a stored zero latitude is treated as missing and
                // the lookup falls through to the location table even when a longitude is present.
                if ((double)Latitude != 0)
                {
                    hasLocation = true;
                    result = new NSLocation() {  Latitude = (double)this.Latitude , Longitude = (double)this.Longitude};
                    return result;
                }
            }

            if(!hasLocation)
            {
                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Latitude, Longitude from ECurrAccLocation where CurrAcc = {0}", OID)))
                {
                    // Only the first row returned is used.
                    if (dr.Read())
                    {
                        hasLocation = true;
                        result = new NSLocation() { Latitude = (double)dr.GetValueDouble(0), Longitude = (double)dr.GetValueDouble(1) };
                        return result;
                    }
                }
            }

            return result;
        }
    }
}

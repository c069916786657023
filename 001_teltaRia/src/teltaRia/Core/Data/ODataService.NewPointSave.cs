/*
 * Saves one customer point record into the local database, either creating it across several
 * tables or refreshing the rows it already has. SaveNewPoint first chooses between an insert path
 * and an update path from the point's OID and the two flags. For brand-new points it also picks a
 * fresh negative OID. It then runs every statement inside one transaction, so the CurrAcc,
 * CurrAccBalance, ECurrAcc, photo and additional-field rows commit or roll back together, all
 * keyed by that one OID. Statements with a Company column read the company from the application
 * properties under "ACMP" each time.
 */
using System.Linq;
using mobileNSCoreLib.Db;
using teltaRia.Resx;
using Xamarin.Forms;
using System;
using mobileNSCoreLib.Crypt;
using teltaRia.Core.Objects;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// The path is chosen like this: isConverted forces the update path, isApplied forces the
        /// insert path using the caller's OID and NOID, and otherwise an OID of -1 means insert
        /// with a generated OID while any other OID means update. Examples: OID -1 with both flags
        /// false inserts under a generated OID. OID 120 with isApplied inserts row 120. OID 120
        /// with both flags true updates, because isConverted is tested first. Any failure rolls
        /// back all writes and is rethrown.
        /// </summary>
        public void SaveNewPoint(NSNewPoint newPoint, bool isApplied, bool isConverted)
        {
            // -1 is the sentinel for a point that has never been stored, so it is the default
            // signal for the insert path.
            bool isNew;
            if (newPoint.OID == -1)
                isNew = true;
            else
                isNew = false;
            int OID = newPoint.OID;
            // The order of these tests gives isConverted priority over isApplied, and both over
            // the OID sentinel. An OID is generated only in the last branch, so applied points
            // keep the OID they arrived with.
            if (isConverted == true)
                isNew = false;
            else if (isApplied == true)
                isNew = true;
            else if (isNew == true)
            {
                // New OIDs are negative and count downward from -9000, one below the smallest OID
                // already present. ECurrAcc is consulted first and CurrAcc only if this step
                // leaves the sentinel.
                using (IDbQuery _tmp = AppVALVIVIO.dbService.database.CreateQuery("select Min(OID) from ECurrAcc  "))
                {
                    if (_tmp.Read())
                    {
                        if (_tmp.GetValueInt32(0) != null)
                        {
                            // Examples: a minimum of -4 lies above -9000, so the new OID is -9000.
                            // A minimum of -9012 gives -9013. That keeps each generated OID below
                            // every OID already in ECurrAcc.
                            newPoint.OID = -9000;
                            if (_tmp.GetValueInt32(0) <= -9000)
                                newPoint.OID = (int)_tmp.GetValueInt32(0) - 1;
                        }
                    }
                }
                // Reached only when the ECurrAcc step left -1 in place, as when its query returned
                // no row.
                if (newPoint.OID == -1)
                {
                    using (IDbQuery _tmp = AppVALVIVIO.dbService.database.CreateQuery("select Min(OID) from CurrAcc  "))
                    {
                        // Set before Read, so an empty CurrAcc result or a minimum above -9000
                        // both yield -9000. A minimum of -9100 yields -9101.
                        newPoint.OID = -9000;
                        if (_tmp.Read())
                        {
                            if (_tmp.GetValueInt32(0) <= -9000)
                                newPoint.OID = (int)_tmp.GetValueInt32(0) - 1;
                        }
                    }
                }

            }
            // Copies the selected tax office's name into TaxOffice, so the TaxOffice column is
            // filled from the chosen office. With no office object, TaxOffice keeps whatever the
            // caller put there.
            if (newPoint.TaxOfficeID != null)
            {
                newPoint.TaxOffice = newPoint.TaxOfficeID.Name;
            }
            // Both the insert and the update write this adjusted value rather than
            // newPoint.TaxType. A TaxType of 2 is stored as 5, and every other value is stored
            // unchanged.
            int nTaxType = (int)newPoint.TaxType;

            if (nTaxType == 2)
                nTaxType = 5;
            // comm holds the SQL text of the current statement and is reassigned before each
            // command is created.
            string comm; ;
            // Every command below runs in this one transaction. Nothing becomes permanent until
            // Commit at the end of the try block, so a failure in any later statement also undoes
            // the earlier ones.
            using (IDbTransaction transaction = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                transaction.Begin();
                try
                {
                    comm = null;
                    if (isNew == true)
                    {
                        // The column list and the VALUES clause each count 63 entries, and the
                        // placeholders are positional question marks. The AddParameter calls below
                        // must follow the column order exactly, and adding or removing a column
                        // means changing all three together.
                        comm = "insert into CurrAcc(OID, Code, Name, ShortName, Type, Category, AlternativeCategory, AddGrp1, AddGrp2, Address1, Address2, ZipCode, Country, Province, District, Latitude, Longitude, Email, PhoneNumber, PhoneNumber2, FaxNumber, MobilePhoneNumber, ContactPerson, WebUrl, TaxType, TaxOffice, TaxNumber, IdentificationNo, TAPDKNo, DefaultDueDay, DistributorMainCustomer, DistributorDiscountMethod, AccountSettlementType, DefaultPaymentMethod, Barcode, LockType, IsEInvoiceUser, RiskLimit, Guarantee, DelayedMaturityDay, DelayedMaturityAmount, RiskActionOnSalesOrder, RiskActionOnSalesWayBill, RiskActionOnSalesInvoice, CheckRiskRate, CheckEndRiskRate, PNoteRiskRate, PNoteEndRiskRate, PendingOrderRiskRate, DefaultCurr, CustomCode1, CustomCode2, CustomCode3, CustomCode4, CustomCode5, CustomCode6, CustomCode7, CustomCode8, CustomCode9, CustomCode10, Company,TaxOfficeID,CMAccount)" +
                            "VALUES(?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?,?,?,?,?,?,?,?,?, ?,?, ?)";
                        using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                        {
                            _tmp.AddParameter("OID", DbType.Int32, newPoint.OID);
                            // Every newly inserted point gets the same code: an asterisk followed
                            // by the localized label. It is replaced by AppliedCode only when the
                            // point is later saved with isConverted.
                            _tmp.AddParameter("Code", DbType.String, "*" + AppLocalization.LBL_NEWPOINTCODE, 30);
                            _tmp.AddParameter("Name", DbType.String, newPoint.Name, 100);
                            _tmp.AddParameter("ShortName", DbType.String, newPoint.AlternativeName, 50);
                            // Type is derived here, not copied. A potential customer stays
                            // PotentialCustomer. Any other point becomes Distributor when it has a
                            // DistributorMainCustomer, and Customer when it does not.
                            if (newPoint.Type == enumCurrAccType.PotentialCustomer)
                            {
                                _tmp.AddParameter("@Type", DbType.Int32, (int)AccType.PotentialCustomer);
                            }
                            else
                            {
                                _tmp.AddParameter("@Type", DbType.Int32, newPoint.DistributorMainCustomer == null ? (int)AccType.Customer : (int)AccType.Distributor);
                            }

                            _tmp.AddParameter("@Category", DbType.Int32, newPoint.Category == null ? (int?)null : (int)newPoint.Category.OID);
                            // Several columns get fixed values instead of point data:
                            // AlternativeCategory, PhoneNumber2, WebUrl, DefaultDueDay, Barcode,
                            // the delayed-maturity pair, DefaultCurr and CustomCode7 to
                            // CustomCode10 are null. The risk amounts and rates are zero.
                            _tmp.AddParameter("@AlternativeCategory", DbType.Int32, null);
                            _tmp.AddParameter("@AddGrp1", DbType.Int32, newPoint.AdditionalGroup1 == null ? (int?)null : newPoint.AdditionalGroup1.OID);
                            _tmp.AddParameter("@AddGrp2", DbType.Int32, newPoint.AdditionalGroup2 == null ? (int?)null : newPoint.AdditionalGroup2.OID);
                            _tmp.AddParameter("@Address1", DbType.String, newPoint.Address1, 100);
                            _tmp.AddParameter("@Address2", DbType.String, newPoint.Address2, 100);
                            _tmp.AddParameter("@ZipCode", DbType.String, newPoint.PostalCode, 5);
                            _tmp.AddParameter("@Country", DbType.String, newPoint.Country == null ? null : newPoint.Country.Name, 100);
                            _tmp.AddParameter("@Province", DbType.String, newPoint.Province == null ? null : newPoint.Province.Name, 100);
                            // District takes the selected District object's name when there is
                            // one, and otherwise the free-text DistrictName. The update path uses
                            // the same rule.
                            if (newPoint.District != null)
                                _tmp.AddParameter("@District", DbType.String, newPoint.District == null ? null : newPoint.District.Name, 100);
                            else
                                _tmp.AddParameter("@District", DbType.String, newPoint.DistrictName, 100);


                            // A missing coordinate is written as null rather than zero.
                            _tmp.AddParameter("@Latitude", DbType.Double, newPoint.Latitude == null ? (double?)null : newPoint.Latitude);
                            _tmp.AddParameter("@Longitude", DbType.Double, newPoint.Longitude == null ? (double?)null : newPoint.Longitude);
                            _tmp.AddParameter("@EMail", DbType.String, newPoint.EMail, 255);
                            _tmp.AddParameter("@PhoneNumber", DbType.String, newPoint.Phone, 20);
                            _tmp.AddParameter("@PhoneNumber2", DbType.String, null, 20);
                            _tmp.AddParameter("@FaxNumber", DbType.String, newPoint.Fax, 20);
                            _tmp.AddParameter("@MobilePhoneNumber", DbType.String, newPoint.MobilePhone, 20);
                            _tmp.AddParameter("@ContactPerson", DbType.String, newPoint.ContactPerson, 100);
                            _tmp.AddParameter("@WebUrl", DbType.String, null, 255);
                            _tmp.AddParameter("@TaxType", DbType.Int32, nTaxType);
                            _tmp.AddParameter("@TaxOffice", DbType.String, newPoint.TaxOffice, 100);
                            _tmp.AddParameter("@TaxNumber", DbType.String, newPoint.TaxNumber, 11);
                            _tmp.AddParameter("@IdentificationNo", DbType.String, newPoint.IdentificationNo, 11);
                            _tmp.AddParameter("@TAPDKNo", DbType.String, newPoint.TAPDKNo, 11);
                            _tmp.AddParameter("@DefaultDueDay", DbType.Int32, null);
                            _tmp.AddParameter("@DistributorMainCustomer", DbType.Int32, newPoint.DistributorMainCustomer == null ? (int?)null : newPoint.DistributorMainCustomer.OID);
                            // The discount method, settlement type, lock type and the three risk
                            // actions are fixed values. They are written only here, because the
                            // update statement never touches these columns again.
                            _tmp.AddParameter("@DistributorDiscountMethod", DbType.Int32, (int)enumDistributorDiscountMethod.DiscountOnEachLine);
                            _tmp.AddParameter("@AccountSettlementType", DbType.Int32, (int)AccountSettlementType.FirstInFirstOut);
                            _tmp.AddParameter("@DefaultPaymentMethod", DbType.Int32, newPoint.DefaultPaymentMethod);
                            _tmp.AddParameter("@Barcode", DbType.String, null, 100);
                            _tmp.AddParameter("@LockType", DbType.Int32, (int)enumCurrAccLockType.NotLocked);
                            _tmp.AddParameter("@IsEInvoiceUser", DbType.Boolean, newPoint.IsEInvoiceUser);
                            _tmp.AddParameter("@RiskLimit", DbType.Double, 0);
                            _tmp.AddParameter("@Guarantee", DbType.Double, 0);
                            _tmp.AddParameter("@DelayedMaturityDay", DbType.Int32, null);
                            _tmp.AddParameter("@DelayedMaturityAmount", DbType.Double, null);
                            _tmp.AddParameter("@RiskActionOnSalesOrder", DbType.Int32, (int)RiskActionOnSales.Allow); //Risk aşılırsa ne olacak -> Satış sipariş
                            _tmp.AddParameter("@RiskActionOnSalesWayBill", DbType.Int32, (int)RiskActionOnSales.Allow); //Risk aşılırsa ne olacak -> Satış irsaliye
                            _tmp.AddParameter("@RiskActionOnSalesInvoice", DbType.Int32, (int)RiskActionOnSales.Allow); //Risk aşılırsa ne olacak -> Satış Fatura
                            _tmp.AddParameter("@CheckRiskRate", DbType.Double, 0);
                            _tmp.AddParameter("@CheckEndRiskRate", DbType.Double, 0);
                            _tmp.AddParameter("@PNoteRiskRate", DbType.Double, 0);
                            _tmp.AddParameter("@PNoteEndRiskRate", DbType.Double, 0);
                            _tmp.AddParameter("@PendingOrderRiskRate", DbType.Double, 0);
                            _tmp.AddParameter("@DefaultCurr", DbType.Int32, null);
                            _tmp.AddParameter("@CustomCode1", DbType.String, newPoint.CustomCode1, 100);
                            _tmp.AddParameter("@CustomCode2", DbType.String, newPoint.CustomCode2, 100);
                            _tmp.AddParameter("@CustomCode3", DbType.String, newPoint.CustomCode3, 100);
                            _tmp.AddParameter("@CustomCode4", DbType.String, newPoint.CustomCode4, 100);
                            _tmp.AddParameter("@CustomCode5", DbType.String, newPoint.CustomCode5, 100);
                            _tmp.AddParameter("@CustomCode6", DbType.String, newPoint.CustomCode6, 100);
                            _tmp.AddParameter("@CustomCode7", DbType.Double, null);
                            _tmp.AddParameter("@CustomCode8", DbType.Double, null);
                            _tmp.AddParameter("@CustomCode9", DbType.Double, null);
                            _tmp.AddParameter("@CustomCode10", DbType.Date, null);
                            // The company is whatever object sits under "ACMP" in the application
                            // properties. If that entry is missing or is not an NSCompany, the
                            // as-cast yields null, reading OID throws, and control goes to the
                            // rollback below.
                            _tmp.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                            // The TaxOfficeID column receives the office name, the same text
                            // TaxOffice received. ECurrAcc gets the office's OIDStr instead.
                            _tmp.AddParameter("@TaxOfficeID", DbType.String, newPoint.TaxOfficeID == null ? null : newPoint.TaxOfficeID.Name, 100);
                            _tmp.AddParameter("@CMAccount", DbType.Boolean, newPoint.IsCMAccount);
                            // Parameters are cleared after execution. The using block then
                            // disposes the command, so each statement gets a fresh command object.
                            _tmp.Execute();
                            _tmp.ClearParamaters();
                        }

                        // Every new point gets an opening balance row for its OID, with zero
                        // credit and zero debit, under the current company.
                        comm = "insert into CurrAccBalance(CurrAcc, Credit, Debit, Company)" +
                                    "VALUES(?,?,?,?)";

                        using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                        {
                            _tmp.AddParameter("@OID", DbType.Int32, newPoint.OID);
                            _tmp.AddParameter("@Credit", DbType.Double, 0);
                            _tmp.AddParameter("@Debit", DbType.Double, 0);
                            _tmp.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                            _tmp.Execute();
                            _tmp.ClearParamaters();
                        }

                        // ECurrAcc is an extension row sharing the same OID. Where CurrAcc stores
                        // names for country, province, district and tax office, this row stores
                        // their OIDStr values.
                        comm = "insert into ECurrAcc(OID, NOID, ActivityID, IsSend, Country, Province, District, TaxOffice, Company, IsResponsible, RegionDef)" +
                                    "VALUES(?,?,?,?,?,?,?,?,?,?,?)";

                        using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                        {
                            _tmp.AddParameter("@OID", DbType.Int32, newPoint.OID);
                            // For an applied point, the NOID already on newPoint is carried over.
                            // Otherwise each save generates a new GUID string.
                            if (isApplied == true) //Uygulanan Potansiyel Müşteri
                                _tmp.AddParameter("@NOID", DbType.String, newPoint.NOID);
                            else
                                _tmp.AddParameter("@NOID", DbType.String, Guid.NewGuid().ToString());
                            // ActivityID is taken from AppVALVIVIO.ActivityGuid, so points saved
                            // while that value is unchanged share the same ActivityID. IsSend
                            // starts as false for every row written here.
                            _tmp.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                            _tmp.AddParameter("@IsSend", DbType.Boolean, false);
                            _tmp.AddParameter("@Country", DbType.String, newPoint.Country != null ? newPoint.Country.OIDStr : null, 100);
                            _tmp.AddParameter("@Province", DbType.String, newPoint.Province != null ? newPoint.Province.OIDStr : null, 100);
                            _tmp.AddParameter("@District", DbType.String, newPoint.District != null ? newPoint.District.OIDStr : null, 100);
                            _tmp.AddParameter("@TaxOffice", DbType.String, newPoint.TaxOfficeID != null ? newPoint.TaxOfficeID.OIDStr : null, 100);
                            _tmp.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                            _tmp.AddParameter("@IsResponsible", DbType.Boolean, newPoint.IsResponsible);
                            _tmp.AddParameter("@RegionDef", DbType.Int32, newPoint.Region == null ? (int?)null : newPoint.Region.OID);
                            _tmp.Execute();
                            _tmp.ClearParamaters();
                        }
                        // Writes one ECurrAccPhotos row per image, each with its own new GUID as
                        // OID. Photo is passed as a string parameter sized up to 80000 characters.
                        if (newPoint.Images.Count > 0)
                        {
                            for (int i = 0; i < newPoint.Images.Count; i++)
                            {
                                comm = "insert into ECurrAccPhotos (OID, CurrAcc, Data, Company)" +
                                        "VALUES(?,?,?,?)";
                                using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                                {
                                    _tmp.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString());
                                    _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                    _tmp.AddParameter("@Data", DbType.String, newPoint.Images[i].Photo, 80000);
                                    _tmp.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                                    _tmp.Execute();
                                    _tmp.ClearParamaters();
                                }
                            }
                        }
                        // Each entry in AdditionalFieldList is resolved through
                        // FindAdditionalField. Entries with no value object are skipped. On this
                        // insert path IsUsedOnForm is not consulted, so every resolved value is
                        // written.
                        foreach (var additionalField in newPoint.AdditionalFieldList)
                        {
                            NSAddFieldValue val = newPoint.FindAdditionalField(additionalField.AdditionalField);
                            if (val != null) // addtional field
                            {
                                // One scalar row per field holds every typed slot (bool, integer,
                                // double, date, string, item) at once. Readers pick the slot that
                                // matches the field.
                                comm = "insert into CurrAccAddFieldValues (CurrAcc, AdditionalField, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue)" +
                                    "VALUES(?,?,?,?,?,?,?,?)";
                                using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                                {
                                    _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                    _tmp.AddParameter("@AdditionalField", DbType.Int32, val.AdditionalField);
                                    _tmp.AddParameter("@BoolValue", DbType.Boolean, val.BoolValue);
                                    _tmp.AddParameter("@IntegerValue", DbType.Int32, val.IntegerValue);
                                    _tmp.AddParameter("@DoubleValue", DbType.Double, val.DoubleValue);
                                    // The date is written as text in year-month-day form, for
                                    // example ten characters such as 2023-11-07 for a date value,
                                    // fitting within the size of 12.
                                    _tmp.AddParameter("@DateTimeValue", DbType.String, string.Format("{0:yyyy-MM-dd}", val.DateTimeValue), 12);
                                    _tmp.AddParameter("@StringValue", DbType.String, val.StringValue, 255);
                                    _tmp.AddParameter("@ItemValue", DbType.Int32, val.Item == null ? (int?)null : val.Item.OID);

                                    _tmp.Execute();
                                    _tmp.ClearParamaters();
                                }
                                // Multi-select values get one CurrAccAddFieldMValues row per
                                // selected item, in addition to the scalar row. An empty
                                // SelectedItems list writes none.
                                foreach (npIDName pm in val.SelectedItems)
                                {
                                    comm = "insert into CurrAccAddFieldMValues (CurrAcc, AdditionalField, ItemValue)" +
                                     "VALUES(?,?,?)";

                                    using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                                    {
                                        _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                        _tmp.AddParameter("@AdditionalField", DbType.Int32, val.AdditionalField);
                                        _tmp.AddParameter("@ItemValue", DbType.Int32, pm.OID);
                                        _tmp.Execute();
                                        _tmp.ClearParamaters();
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        // Refreshes the editable CurrAcc columns: 43 assignments, then the OID in
                        // the where clause. Code, Type, Company, DefaultPaymentMethod,
                        // DefaultDueDay, the risk actions and rates, and the other insert-only
                        // defaults keep their stored values.
                        comm = "update CurrAcc set Name=?, ShortName=?, AddGrp1 = ?, AddGrp2= ?, Address1=?, Address2=?, ZipCode=?, Country=?, Province=?, District=?, Latitude=?, Longitude=?, Email=?, PhoneNumber=?, PhoneNumber2=?, FaxNumber=?, MobilePhoneNumber=?, ContactPerson=?, WebUrl=?, TaxType=?, TaxOffice=?, TaxNumber=?, IdentificationNo=?, TAPDKNo=?, DistributorMainCustomer=?, Barcode=?, IsEInvoiceUser=?, RiskLimit=?, Guarantee=?, CustomCode1=?, CustomCode2=?, CustomCode3=?, CustomCode4=?, CustomCode5=?, CustomCode6=?, CustomCode7=?, CustomCode8=?, CustomCode9=?, CustomCode10=?, TaxOfficeID=?, CMAccount=?, Category=?,AlternativeCategory=? where OID = ?";
                        using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                        {
                            // As with the insert, the placeholders are positional, so these calls
                            // must follow the SET list order, ending with the OID.
                            _tmp.AddParameter("Name", DbType.String, newPoint.Name, 100);
                            _tmp.AddParameter("ShortName", DbType.String, newPoint.AlternativeName, 50);
                            _tmp.AddParameter("@AddGrp1", DbType.Int32, newPoint.AdditionalGroup1 == null ? (int?)null : newPoint.AdditionalGroup1.OID);
                            _tmp.AddParameter("@AddGrp2", DbType.Int32, newPoint.AdditionalGroup2 == null ? (int?)null : newPoint.AdditionalGroup2.OID);
                            _tmp.AddParameter("@Address1", DbType.String, newPoint.Address1, 100);
                            _tmp.AddParameter("@Address2", DbType.String, newPoint.Address2, 100);
                            _tmp.AddParameter("@ZipCode", DbType.String, newPoint.PostalCode, 5);
                            _tmp.AddParameter("@Country", DbType.String, newPoint.Country == null ? null : newPoint.Country.Name, 100);
                            _tmp.AddParameter("@Province", DbType.String, newPoint.Province == null ? null : newPoint.Province.Name, 100);
                            if (newPoint.District != null)
                                _tmp.AddParameter("@District", DbType.String, newPoint.District == null ? null : newPoint.District.Name, 100);
                            else
                                _tmp.AddParameter("@District", DbType.String, newPoint.DistrictName, 100);

                            _tmp.AddParameter("@Latitude", DbType.Double, newPoint.Latitude == null ? (double?)null : newPoint.Latitude);
                            _tmp.AddParameter("@Longitude", DbType.Double, newPoint.Longitude == null ? (double?)null : newPoint.Longitude);
                            _tmp.AddParameter("@EMail", DbType.String, newPoint.EMail, 255);
                            _tmp.AddParameter("@PhoneNumber", DbType.String, newPoint.Phone, 20);
                            _tmp.AddParameter("@PhoneNumber2", DbType.String, null, 20);
                            _tmp.AddParameter("@FaxNumber", DbType.String, newPoint.Fax, 20);
                            _tmp.AddParameter("@MobilePhoneNumber", DbType.String, newPoint.MobilePhone, 20);
                            _tmp.AddParameter("@ContactPerson", DbType.String, newPoint.ContactPerson, 100);
                            _tmp.AddParameter("@WebUrl", DbType.String, null, 255);
                            _tmp.AddParameter("@TaxType", DbType.Int32, nTaxType);
                            _tmp.AddParameter("@TaxOffice", DbType.String, newPoint.TaxOffice, 100);
                            _tmp.AddParameter("@TaxNumber", DbType.String, newPoint.TaxNumber, 11);
                            _tmp.AddParameter("@IdentificationNo", DbType.String, newPoint.IdentificationNo, 11);
                            _tmp.AddParameter("@TAPDKNo", DbType.String, newPoint.TAPDKNo, 11);
                            _tmp.AddParameter("@DistributorMainCustomer", DbType.Int32, newPoint.DistributorMainCustomer == null ? (int?)null : newPoint.DistributorMainCustomer.OID);

                            _tmp.AddParameter("@Barcode", DbType.String, null, 100);
                            _tmp.AddParameter("@IsEInvoiceUser", DbType.Boolean, newPoint.IsEInvoiceUser);
                            _tmp.AddParameter("@RiskLimit", DbType.Double, 0);
                            _tmp.AddParameter("@Guarantee", DbType.Double, 0);

                            _tmp.AddParameter("@CustomCode1", DbType.String, newPoint.CustomCode1, 100);
                            _tmp.AddParameter("@CustomCode2", DbType.String, newPoint.CustomCode2, 100);
                            _tmp.AddParameter("@CustomCode3", DbType.String, newPoint.CustomCode3, 100);
                            _tmp.AddParameter("@CustomCode4", DbType.String, newPoint.CustomCode4, 100);
                            _tmp.AddParameter("@CustomCode5", DbType.String, newPoint.CustomCode5, 100);
                            _tmp.AddParameter("@CustomCode6", DbType.String, newPoint.CustomCode6, 100);
                            _tmp.AddParameter("@CustomCode7", DbType.Double, null);
                            _tmp.AddParameter("@CustomCode8", DbType.Double, null);
                            _tmp.AddParameter("@CustomCode9", DbType.Double, null);
                            _tmp.AddParameter("@CustomCode10", DbType.Date, null);
                            _tmp.AddParameter("@TaxOfficeID", DbType.String, newPoint.TaxOfficeID == null ? null : newPoint.TaxOfficeID.Name, 100);
                            _tmp.AddParameter("@CMAccount", DbType.Boolean, newPoint.IsCMAccount);
                            _tmp.AddParameter("@Category", DbType.Int32, newPoint.Category == null ? (int?)null : (int)newPoint.Category.OID);
                            _tmp.AddParameter("@AlternativeCategory", DbType.Int32, null);
                            // The OID comes last because it fills the where-clause placeholder
                            // that follows all the assignments.
                            _tmp.AddParameter("OID", DbType.Int32, newPoint.OID);
                            _tmp.Execute();
                            _tmp.ClearParamaters();
                        }
                        // Conversion is the only place where an existing point's Code and Type
                        // change. Code becomes AppliedCode, and Type becomes Customer even when a
                        // DistributorMainCustomer is set.
                        if (isConverted == true) //Uygulanan Potansiyel Müşteri
                        {
                            comm = "update CurrAcc set Code=?, Type=? where OID = ?";
                            using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                            {
                                _tmp.AddParameter("@Code", DbType.String, newPoint.AppliedCode, 30);
                                _tmp.AddParameter("@Type", DbType.Int32, (int)AccType.Customer);
                                _tmp.AddParameter("OID", DbType.Int32, newPoint.OID);
                                _tmp.Execute();
                                _tmp.ClearParamaters();
                            }
                        }
                        //ECurrAcc kaydı yoksa yeniden ekleyiyorum.
                        if (IsRecordExists("ECurrAcc", "OID = " + newPoint.OID.ToString()))
                        {
                            // When the extension row exists, only the location ids, IsResponsible
                            // and RegionDef are refreshed. NOID, ActivityID and IsSend keep their
                            // stored values.
                            comm = "update ECurrAcc set Country=?, Province=?, District=?, TaxOffice=?,IsResponsible=?,RegionDef=? where OID = ?";
                            using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                            {
                                _tmp.AddParameter("@Country", DbType.String, newPoint.Country != null ? newPoint.Country.OIDStr : null, 100);
                                _tmp.AddParameter("@Province", DbType.String, newPoint.Province != null ? newPoint.Province.OIDStr : null, 100);
                                _tmp.AddParameter("@District", DbType.String, newPoint.District != null ? newPoint.District.OIDStr : null, 100);
                                _tmp.AddParameter("@TaxOffice", DbType.String, newPoint.TaxOfficeID != null ? newPoint.TaxOfficeID.OIDStr : null, 100);
                                _tmp.AddParameter("@IsResponsible", DbType.Boolean, newPoint.IsResponsible);
                                _tmp.AddParameter("@RegionDef", DbType.Int32, newPoint.Region == null ? (int?)null : newPoint.Region.OID);
                                _tmp.AddParameter("OID", DbType.Int32, newPoint.OID);
                                _tmp.Execute();
                                _tmp.ClearParamaters();
                            }
                        }
                        else
                        {
                            // When the extension row is missing, it is recreated exactly as on the
                            // insert path: it gets a NOID, the current ActivityID and IsSend
                            // false.
                            comm = "insert into ECurrAcc(OID, NOID, ActivityID, IsSend, Country, Province, District, TaxOffice, Company,IsResponsible, RegionDef)" +
                                    "VALUES(?,?,?,?,?,?,?,?,?,?,?)";

                            using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                            {
                                _tmp.AddParameter("@OID", DbType.Int32, newPoint.OID);
                                if (isApplied == true) //Uygulanan Potansiyel Müşteri
                                    _tmp.AddParameter("@NOID", DbType.String, newPoint.NOID);
                                else
                                    _tmp.AddParameter("@NOID", DbType.String, Guid.NewGuid().ToString());
                                _tmp.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                                _tmp.AddParameter("@IsSend", DbType.Boolean, false);
                                _tmp.AddParameter("@Country", DbType.String, newPoint.Country != null ? newPoint.Country.OIDStr : null, 100);
                                _tmp.AddParameter("@Province", DbType.String, newPoint.Province != null ? newPoint.Province.OIDStr : null, 100);
                                _tmp.AddParameter("@District", DbType.String, newPoint.District != null ? newPoint.District.OIDStr : null, 100);
                                _tmp.AddParameter("@TaxOffice", DbType.String, newPoint.TaxOfficeID != null ? newPoint.TaxOfficeID.OIDStr : null, 100);
                                _tmp.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                                _tmp.AddParameter("@IsResponsible", DbType.Boolean, newPoint.IsResponsible);
                                _tmp.AddParameter("@RegionDef", DbType.Int32, newPoint.Region == null ? (int?)null : newPoint.Region.OID, 100);
                                _tmp.Execute();
                                _tmp.ClearParamaters();
                            }
                        }
                        // Photos are replaced wholesale: all rows for this OID are deleted, then
                        // the current list is reinserted with new GUIDs. An empty image list skips
                        // both steps and leaves the stored photos untouched.
                        if (newPoint.Images.Count > 0)
                        {
                            using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccPhotos where CurrAcc = ?"))
                            {
                                _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                _tmp.Execute();
                                _tmp.ClearParamaters();
                            }
                            for (int i = 0; i < newPoint.Images.Count; i++)
                            {
                                comm = "insert into ECurrAccPhotos (OID, CurrAcc, Data, Company)" +
                                        "VALUES(?,?,?,?)";
                                using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                                {
                                    _tmp.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString());
                                    _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                    _tmp.AddParameter("@Data", DbType.String, newPoint.Images[i].Photo, 80000);
                                    _tmp.AddParameter("@Company", DbType.Int32, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                                    _tmp.Execute();
                                    _tmp.ClearParamaters();
                                }
                            }
                        }
                        // Only values flagged IsUsedOnForm are rewritten. For each one, the scalar
                        // row and the multi-select rows are deleted and then reinserted. Fields
                        // not on the form keep their stored rows.
                        foreach (var additionalField in newPoint.AdditionalFieldList)
                        {
                            NSAddFieldValue val = newPoint.FindAdditionalField(additionalField.AdditionalField);
                            if (val != null)
                            {
                                if (val.IsUsedOnForm == true) // additional field ise
                                {
                                    // Deleting before the insert keeps one scalar row per point
                                    // and field. Without it, a second save would add a duplicate.
                                    using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand("delete from CurrAccAddFieldValues where CurrAcc = ? and AdditionalField =?"))
                                    {
                                        _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                        _tmp.AddParameter("@AdditionalField", DbType.Int32, val.AdditionalField);
                                        _tmp.Execute();
                                        _tmp.ClearParamaters();
                                    }
                                    // The multi-select rows are cleared too, so items deselected
                                    // since the last save disappear rather than pile up.
                                    using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand("delete from CurrAccAddFieldMValues where CurrAcc = ? and AdditionalField =?"))
                                    {
                                        _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                        _tmp.AddParameter("@AdditionalField", DbType.Int32, val.AdditionalField);
                                        _tmp.Execute();
                                        _tmp.ClearParamaters();
                                    }
                                    // Same column layout as the insert path's scalar row, written
                                    // fresh after the deletes above.
                                    comm = "insert into CurrAccAddFieldValues (CurrAcc, AdditionalField, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue)" +
                                         "VALUES(?,?,?,?,?,?,?,?)";

                                    using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                                    {
                                        _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                        _tmp.AddParameter("@AdditionalField", DbType.Int32, val.AdditionalField);
                                        _tmp.AddParameter("@BoolValue", DbType.Boolean, val.BoolValue);
                                        _tmp.AddParameter("@IntegerValue", DbType.Int32, val.IntegerValue);
                                        _tmp.AddParameter("@DoubleValue", DbType.Double, val.DoubleValue);
                                        _tmp.AddParameter("@DateTimeValue", DbType.String, val.DateTimeValue, 12);
                                        _tmp.AddParameter("@StringValue", DbType.String, val.StringValue, 255);
                                        _tmp.AddParameter("@ItemValue", DbType.Int32, val.Item == null ? (int?)null : val.Item.OID);

                                        _tmp.Execute();
                                        _tmp.ClearParamaters();
                                    }
                                    // Re-adds one row per currently selected item. An empty
                                    // selection leaves the field with no multi-select rows after
                                    // the delete.
                                    foreach (npIDName pm in val.SelectedItems)
                                    {
                                        comm = "insert into CurrAccAddFieldMValues (CurrAcc, AdditionalField, ItemValue)" +
                                         "VALUES(?,?,?)";

                                        using (IDbCommand _tmp = AppVALVIVIO.dbService.database.CreateCommand(comm))
                                        {
                                            _tmp.AddParameter("@CurrAcc", DbType.Int32, newPoint.OID);
                                            _tmp.AddParameter("@AdditionalField", DbType.Int32, val.AdditionalField);
                                            _tmp.AddParameter("@ItemValue", DbType.Int32, pm.OID);
                                            _tmp.Execute();
                                            _tmp.ClearParamaters();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Commits everything written on either path as a single unit.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback is attempted inside its own try. If rolling back fails, that error
                    // is discarded so the original failure is still reported.
                    try
                    {
                        transaction.RollBack();
                    }
                    catch { }
                    // The caller receives a plain Exception carrying only the original message.
                    // The original exception's type and stack are not attached.
                    throw new Exception(ex.Message);
                }
            }
        }
    }
}

/*
 * Reads lookup and master data from the app's local database through AppVALVIVIO.dbService and
 * turns the rows into npIDName, print design, customer-form and stock-balance objects. Every
 * method builds its SQL text with string.Format or concatenation and passes string arguments
 * through EscapeSql first. It then reads rows with IDbQuery inside a using block. Many queries are
 * scoped to the active company, so Application.Current.Properties must hold an NSCompany under
 * "ACMP" before they run. GetNewPoint builds on the other lookups here, such as GetProvinces,
 * GetDistricts, GetTaxOffice and GetTaxOfficeByName, to fill a customer form with its dependent
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.IO;

using teltaRia.Core.Objects;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Models;
using teltaRia.Core.Data;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null passes through as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns a blank npIDName rather than null when no District row matches, so callers can
        /// read its properties without a null check.
        /// </summary>
        public npIDName GetDistrict(string OID)
        {
            npIDName ret = new npIDName();

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from District where OID = '{0}'", EscapeSql(OID))))
            {
                // Each row read replaces ret, so the last row is returned if the OID matches more
                // than one row.
                while (q.Read())
                {
                    ret = new npIDName() { OIDStr = q.GetValueString(0), Code = q.GetValueString(1), Name = q.GetValueString(2) };
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns a default NSAdditionalField when no row matches. The DataType column is mapped
        /// onto AdditionalFielDataType by its numeric value.
        /// </summary>
        public NSAdditionalField GetAdditionalFieldDef(int OID)
        {
            NSAdditionalField ret = new NSAdditionalField();
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Name, DataType from AddFields where OID = '{0}'", OID)))
            {
                while (q.Read())
                {
                    ret = new NSAdditionalField()
                    {
                        OID = q.GetValueInt32(0).Value,
                        Name = q.GetValueString(1),
                        DataType = (AdditionalFielDataType)Enum.ToObject(typeof(AdditionalFielDataType), q.GetValueInt32(2))
                    };
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns -1 when the account has no matching invoice, so callers can tell "none" from a
        /// real OID.
        /// </summary>
        public int GetLastVisitInvoiceID(int OID)
        {
            int ret = -1;

            // Rows are sorted newest first by ActualDate, so reading only the first row gives the
            // latest invoice of type 10 for this account.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID from Invoice where Type = 10 and CurrAcc = '{0}' order by ActualDate desc", OID)))
            {
                if (q.Read())
                {
                    ret = q.GetValueInt32(0).Value;
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the barcode type list from the first two columns of BarType, ordered by BTypeStr.
        /// All rows are kept, even when none match.
        /// </summary>
        public List<npBarType> GetBarcodeTypes()
        {
            List<npBarType> ret = new List<npBarType>();

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from BarType order by BTypeStr, length(BTypeStr) desc")))
            {
                while (q.Read())
                {
                    ret.Add( new npBarType() { BTypeStr = q.GetValueString(0), Criteria = q.GetValueString(1) } );
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns a default NSLocalParam when the company has no ELocalParams row. Otherwise it
        /// returns one built from columns 1 to 11; column 0 is not read.
        /// </summary>
        public NSLocalParam GetLocalParam()
        {
            NSLocalParam newParam = new NSLocalParam();

            // The company OID is placed in the SQL unquoted, so it is compared as a number. A
            // missing "ACMP" key makes the Properties indexer throw.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from ELocalParams where  Company = {0}", ((NSCompany)Application.Current.Properties["ACMP"]).OID)))
            {
                if (q.Read())
                {
                    newParam = null;
                    newParam = new NSLocalParam()
                    {
                        InvSerial = q.GetValueString(1),
                        WaybSerial = q.GetValueString(2),
                        DispatchNos = q.GetValueString(3),
                        Param1 = q.GetValueString(4),
                        Param2 = q.GetValueString(5),
                        Param3 = q.GetValueString(6),
                        Param4 = q.GetValueString(7),
                        Param5 = q.GetValueString(8),
                        Param6 = q.GetValueString(9),
                        Param7 = q.GetValueString(10),
                        Param8 = q.GetValueString(11)
                    };
                }
            }

            return newParam;
        }

        /// <summary>
        /// Returns null when no design matches. Otherwise it returns the header plus its items,
        /// where items are laid out by their Y coordinate.
        /// </summary>
        public NSPrintDesign GetPrintDesign(string code)
        {
            NSPrintDesign print = null;

            // Matches either the plain code or the code prefixed with '@'. For code "INV", both
            // "INV" and "@INV" qualify, and only the first row read is used.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, PageWidth, PageHeight, CarryForward, MaxItemOnPage, IsPrintLogo, PrintLogo from PrnDsgn where (Code = '{0}' or Code = '@{0}') and Company = {1}", EscapeSql(code), ((NSCompany)Application.Current.Properties["ACMP"]).OID)))
            {
                if (q.Read())
                {
                    print = new NSPrintDesign()
                    {
                        OID = q.GetValueString(0),
                        Code = q.GetValueString(1),
                        PageWidth = q.GetValueInt32(2).Value,
                        PageHeight = q.GetValueInt32(3).Value,
                        CarryForward = q.GetValueBool(4).Value,
                        MaxItemOnPage = q.GetValueInt32(5).Value,
                        IsPrintLogo = q.GetValueBool(6).Value,
                        PrintLogo = q.GetValueString(7)
                    };

                    // An '@'-prefixed design is flagged as a slip, and its Code is reset to the
                    // caller's code. For example, a stored "@INV" becomes Code "INV" with IsSlip
                    // true.
                    if (print.Code.Contains("@"))
                    {
                        print.IsSlip = true;
                        print.Code = code;
                    }

                    // Items are ordered by Y so they come out top to bottom. Column 1 of
                    // PrnDsgnItm is skipped, and columns 2 to 10 map onto the item fields.
                    using (IDbQuery w = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from PrnDsgnItm where Design = '{0}' order by Y ", EscapeSql(print.OID))))
                    {
                        while (w.Read())
                        {
                            print.Items.Add(new NSPrintDesignItem()
                            {
                                OID = w.GetValueString(0),
                                Code = w.GetValueInt32(2).Value,
                                X = w.GetValueInt32(3).Value,
                                Y = w.GetValueInt32(4).Value,
                                CharLength = w.GetValueInt32(5).Value,
                                DisplayFormat = w.GetValueString(6),
                                PrintType = (enumFieldPrintDesignItemPrintType)Enum.ToObject(typeof(enumFieldPrintDesignItemPrintType), w.GetValueInt32(7).Value),
                                Alignment = (enumFieldPrintDesignItemAlignment)Enum.ToObject(typeof(enumFieldPrintDesignItemAlignment), w.GetValueInt32(8).Value),
                                Data = w.GetValueString(9),
                                PrintZero = w.GetValueBool(10).Value
                            });
                        }
                    }
                }
            }

            return print;
        }

        /// <summary>
        /// Builds the customer-edit model for one account. The base data comes from GetCurrAcc. The
        /// extension row in ECurrAcc supplies location, tax office, region and flags, and the
        /// stored photos and additional field values are loaded at the end. It returns null when
        /// the account does not exist for the active company or GetCurrAcc returns null.
        /// </summary>
        public NSNewPoint GetNewPoint(int OID)
        {
            NSNewPoint point = null;

            // The left join keeps the CurrAcc row even when there is no ECurrAcc row. In that case
            // every e.* column, including column 0, comes back null.
            string sql = string.Format(@"select e.* from CurrAcc c left join ECurrAcc e on ( e.OID = c.OID and e.Company = c.Company ) where c.OID = {1} and c.Company = {0}  ", 
                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                OID
            );

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (q.Read())
                {
                    NSCurrAcc cc = null;

                    // Column 0 is e.OID. When no extension row joined, the requested OID is used
                    // to load the account.
                    if (q.GetValueInt32(0).HasValue)
                    {
                        cc = AppVALVIVIO.odService.GetCurrAcc(q.GetValueInt32(0).Value);
                    }
                    else
                    {
                        cc = AppVALVIVIO.odService.GetCurrAcc(OID);
                    }

                    if (cc != null)
                    {
                        // The account's tax type is stored as an int, with value 5 mapped to 2.
                        // Every other value passes through unchanged.
                        int taxType = (int)cc.TaxType;
                        if (taxType == 5) taxType = 2;

                        point = new NSNewPoint()
                        {
                            OID = OID,
                            Name = cc.Name,
                            AlternativeName = cc.ShortName,
                            TaxType = taxType,
                            TaxOffice = cc.TaxOffice,
                            TaxNumber = cc.TaxNumber,
                            IdentificationNo = cc.IdentificationNo,
                            TAPDKNo = cc.TAPDKNo,
                            Address1 = cc.Address1,
                            Address2 = cc.Address2,
                            DistrictName = cc.District,
                            PostalCode = cc.ZipCode,
                            Phone = cc.PhoneNumber,
                            Fax = cc.FaxNumber,
                            MobilePhone = cc.MobilePhoneNumber,
                            EMail = cc.EMail,
                            Latitude = cc.Latitude,
                            Longitude = cc.Longitude,
                            CustomCode1 = cc.CustomCode1,
                            CustomCode2 = cc.CustomCode2,
                            CustomCode3 = cc.CustomCode3,
                            CustomCode4 = cc.CustomCode4,
                            CustomCode5 = cc.CustomCode5,
                            CustomCode6 = cc.CustomCode6,
                            DefaultPaymentMethod = (int)cc.DefaultPaymentMethod,
                            IsCMAccount = cc.CMAccount,
                            Type = cc.Type,
                            ContactPerson = cc.ContactPerson,
                            IsEInvoiceUser = cc.IsEInvoiceUser
                        };

                        // The full account list is loaded only when a distributor main customer is
                        // set. The selected entry is then picked from that list by OID, and stays
                        // null if it is not there.
                        if (cc.DistributorMainCustomer.HasValue)
                        {
                            point.MainCustomers = AppVALVIVIO.odService.GetCurrAccList();
                            point.DistributorMainCustomer = point.MainCustomers.Find(x => x.OID == cc.DistributorMainCustomer.Value);
                        }

                        // Group lists are loaded by index: 0 for the first additional group and 1
                        // for the second. Each selection is looked up in its own list.
                        if (cc.AddGroup1.HasValue)
                        {
                            point.AddGroup1s = AppVALVIVIO.odService.GetCurrAccAddGroups(0);
                            point.AdditionalGroup1 = point.AddGroup1s.Find(x => x.OID == cc.AddGroup1.Value);
                        }

                        if (cc.AddGroup2.HasValue)
                        {
                            point.AddGroup2s = AppVALVIVIO.odService.GetCurrAccAddGroups(1);
                            point.AdditionalGroup2 = point.AddGroup2s.Find(x => x.OID == cc.AddGroup2.Value);
                        }

                        if (cc.Category.HasValue)
                        {
                            point.Category = AppVALVIVIO.odService.GetCurrAccCategory(cc.Category);
                        }

                        // Column 4 of the extension row holds a country OID, which takes
                        // precedence. Only when it is empty does the code fall back to matching
                        // cc.Country by name.
                        if (!string.IsNullOrEmpty(q.GetValueString(4)))
                        {
                            point.Country = point.Countries.Find(x => x.OIDStr == q.GetValueString(4));
                        }
                        else if (!string.IsNullOrEmpty(cc.Country))
                        {
                            point.Country = point.Countries.Find(x => x.Name == cc.Country);
                        }

                        // Provinces are resolved only once a country is known. The district list
                        // is loaded only when the province is found. defProvince keeps the
                        // province's Code.
                        if (!string.IsNullOrEmpty(q.GetValueString(5)))
                        {
                            if (point.Country != null)
                            {
                                point.Provinces = AppVALVIVIO.odService.GetProvinces(point.Country.OIDStr);
                                point.Province = point.Provinces.Find(x => x.OIDStr == q.GetValueString(5));

                                // Districts and defProvince are set only on a successful province
                                // match. Otherwise they keep whatever values the model already
                                // had.
                                if (point.Province != null)
                                {
                                    point.Districts = AppVALVIVIO.odService.GetDistricts(point.Province.OIDStr);

                                    point.defProvince = point.Province.Code;
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(cc.Province))
                        {
                            if (point.Country != null)
                            {
                                point.Provinces = AppVALVIVIO.odService.GetProvinces(point.Country.OIDStr);
                                point.Province = point.Provinces.Find(x => x.Name == cc.Province);

                                if (point.Province != null)
                                {
                                    point.Districts = AppVALVIVIO.odService.GetDistricts(point.Province.OIDStr);

                                    point.defProvince = point.Province.Code;
                                }
                            }
                        }

                        // As with country and province, the district OID in column 6 wins over the
                        // name in cc.District. A match sets defDistrict to the district's Code.
                        if (!string.IsNullOrEmpty(q.GetValueString(6)))
                        {
                            point.District = point.Districts.Find(x => x.OIDStr == q.GetValueString(6));

                            if (point.District != null)
                            {
                                point.defDistrict = point.District.Code;
                            }
                        }
                        else if (cc.District != null)
                        {
                            point.District = point.Districts.Find(x => x.Name == cc.District);
                            if (point.District != null)
                            {
                                point.defDistrict = point.District.Code;
                            }
                        }

                        // The tax office OID in column 7 is looked up first. Without it, the
                        // office name stored in cc.TaxOfficeID is used instead, and a match fills
                        // defTaxOffice with its Code.
                        if (!string.IsNullOrEmpty(q.GetValueString(7)))
                        {
                            point.TaxOfficeID = AppVALVIVIO.odService.GetTaxOffice(q.GetValueString(7));

                            if (point.TaxOfficeID != null)
                            {
                                point.defTaxOffice = point.TaxOfficeID.Code;
                            }
                        }
                        else if (!string.IsNullOrEmpty(cc.TaxOfficeID))
                        {
                            point.TaxOfficeID = AppVALVIVIO.odService.GetTaxOfficeByName(cc.TaxOfficeID);

                            if (point.TaxOfficeID != null)
                            {
                                point.defTaxOffice = point.TaxOfficeID.Code;
                            }
                        }

                        // IsResponsible changes only when column 9 is non-null, so a missing
                        // extension row leaves the model's default in place.
                        if (q.GetValueBool(9).HasValue)
                        {
                            point.IsResponsible = q.GetValueBool(9).Value;
                        }

                        // A non-null column 10 triggers loading the region list, and the entry
                        // with that OID is looked up in it.
                        if (q.GetValueInt32(10).HasValue)
                        {
                            point.Regions = AppVALVIVIO.odService.GetRegions();
                            point.AdditionalGroup1 = point.Regions.Find(x => x.OID == q.GetValueInt32(10).Value);
                        }

                        // Photos are stored as base64 text. Each one keeps its raw string in Photo
                        // and gets an ImageSource that decodes it on demand.
                        point.Images = new System.Collections.ObjectModel.ObservableCollection<NSNewPointPhotoData>();
                        using (IDbQuery i = AppVALVIVIO.dbService.database.CreateQuery("select Data from ECurrAccPhotos where CurrAcc = "+cc.OID.ToString()))
                        {
                            while (i.Read())
                            {
                                string strd = i.GetValueString(0);
                                
                                NSNewPointPhotoData pi = new NSNewPointPhotoData();
                                pi.Photo = strd;
                                // strd is declared inside the loop, so each closure captures its
                                // own photo string. The bytes are decoded again each time the
                                // image source asks for a stream.
                                pi.Source = ImageSource.FromStream(() =>
                                {
                                    return new MemoryStream(Convert.FromBase64String(strd));
                                });
                                point.Images.Add(pi);
                            }
                        }

                        // For each additional field on the model, its saved value is read from
                        // CurrAccAddFieldValues. Nothing is changed when the field has no holder
                        // or no saved row.
                        foreach (var o in point.AdditionalFieldList)
                        {
                            NSAddFieldValue addField = point.FindAdditionalField(o.AdditionalField);

                            if (addField != null)
                            {
                                using (IDbQuery i = AppVALVIVIO.dbService.database.CreateQuery("select * from CurrAccAddFieldValues where CurrAcc = " + cc.OID.ToString() + " and AdditionalField = " + addField.AdditionalField.ToString()))
                                {
                                    if (i.Read())
                                    {
                                        // Multi-select values come from a separate table with one
                                        // row per chosen item. Each item OID is matched against
                                        // the field's Items list.
                                        if (addField.DataType == (int)AdditionalFielDataType.Multi)
                                        {
                                            using (IDbQuery ms = AppVALVIVIO.dbService.database.CreateQuery("select ItemValue from CurrAccAddFieldMValues where CurrAcc = " + cc.OID.ToString() + " and AdditionalField = " + addField.AdditionalField.ToString()))
                                            {
                                                while (ms.Read())
                                                {
                                                    addField.SelectedItems.Add(addField.Items.Find(x => x.OID == ms.GetValueInt32(0).Value));
                                                }
                                            }
                                        }
                                        else if (addField.DataType == (int)AdditionalFielDataType.List)
                                        {
                                            // A list field stores the chosen item's OID in column
                                            // 7. Nothing is selected when that column is null.
                                            if (i.GetValueInt32(7).HasValue)
                                            {
                                                addField.Item = addField.Items.Find(x => x.OID == i.GetValueInt32(7).Value);
                                            }
                                        }
                                        else
                                        {
                                            // Scalar fields fall back to false, 0 and 0.0 when
                                            // their columns are null. DateTimeValue is left
                                            // untouched when column 5 is null, and StringValue
                                            // takes column 6 even if it is null.
                                            addField.BoolValue = i.GetValueBool(2).HasValue ? i.GetValueBool(2).Value : false;
                                            addField.IntegerValue = i.GetValueInt32(3).HasValue ? i.GetValueInt32(3).Value : 0;
                                            addField.DoubleValue = i.GetValueDouble(4).HasValue ? (double)i.GetValueDouble(4).Value : 0.0;
                                            if (i.GetValueDateTime(5).HasValue)
                                            {
                                                addField.DateTimeValue = i.GetValueDateTime(5).Value;
                                            }
                                            addField.StringValue = i.GetValueString(6);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return point;
        }

        /// <summary>
        /// Returns all countries sorted by Name, or an empty list when the table is empty.
        /// </summary>
        public List<npIDName> GetCountries()
        {
            List<npIDName> ret = new List<npIDName>();

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from Country order by Name ")))
            {
                while (q.Read())
                {
                    ret.Add(new npIDName() { OIDStr = q.GetValueString(0), Code = q.GetValueString(1), Name = q.GetValueString(2) });
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the provinces of one country. An unknown country or a null OID gives an empty
        /// list.
        /// </summary>
        public List<npIDName> GetProvinces(string countryOID)
        {
            List<npIDName> ret = new List<npIDName>();

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from Province where Country = '{0}' order by Name ", EscapeSql(countryOID))))
            {
                while (q.Read())
                {
                    ret.Add(new npIDName() { OIDStr = q.GetValueString(0), Code = q.GetValueString(1), Name = q.GetValueString(2) });
                }
            }

            // The list is sorted again in memory by Name. This uses .NET's culture-aware string
            // comparison, which can order letters differently from the database's ORDER BY.
            ret = ret.OrderBy(o => o.Name).ToList();
            return ret;
        }

        /// <summary>
        /// Returns the districts of one province, sorted first by the database and then by Name in
        /// memory, in the same way as GetProvinces.
        /// </summary>
        public List<npIDName> GetDistricts(string provinceOID)
        {
            List<npIDName> ret = new List<npIDName>();

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from District where Province = '{0}' order by Name ", EscapeSql(provinceOID))))
            {
                while (q.Read())
                {
                    ret.Add(new npIDName() { OIDStr = q.GetValueString(0), Code = q.GetValueString(1), Name = q.GetValueString(2) });
                }
            }

            ret = ret.OrderBy(o => o.Name).ToList();
            return ret;
        }
        /// <summary>
        /// Unlike GetDistrict, this returns null when nothing matches. GetNewPoint relies on that
        /// null check before it sets defTaxOffice.
        /// </summary>
        public npIDName GetTaxOffice(string OID)
        {
            npIDName ret = null;

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from TaxOffice where OID = '{0}'", EscapeSql(OID))))
            {
                while (q.Read())
                {
                    ret = new npIDName() { OIDStr = q.GetValueString(0), Code = q.GetValueString(1), Name = q.GetValueString(2) };
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks an office up by exact Name. If several offices share the name, the last row read
        /// wins, and null is returned when none match.
        /// </summary>
        public npIDName GetTaxOfficeByName(string name)
        {
            npIDName ret = null;

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from TaxOffice where Name = '{0}'", EscapeSql(name))))
            {
                while (q.Read())
                {
                    ret = new npIDName() { OIDStr = q.GetValueString(0), Code = q.GetValueString(1), Name = q.GetValueString(2) };
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns tax offices with their province name in ExName, sorted by office name. When
        /// filter is set, only offices whose office or province name contains it are kept.
        /// </summary>
        public List<npIDName> GetTaxOffices(string filter)
        {
            // The implicit inner join drops any office whose Province has no matching Province
            // row.
            string exec = "select t.OID, t.Code, t.Name, p.Name as ProvinceName from TaxOffice t, Province p where p.OID = t.Province";
            if (!string.IsNullOrEmpty(filter))
            {
                // Both names are folded by replacing Turkish letters with ASCII ones and then
                // upper-cased before the LIKE test. For example, "Şişli" becomes "sisli" and then
                // "SISLI". The filter itself is only quote-escaped, not folded.
                exec += string.Format(@" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(t.Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%' or " +
                @" UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(p.Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%'  ) ", EscapeSql(filter));
            }

            List<npIDName> ret = new List<npIDName>();

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(exec))
            {
                while (q.Read())
                {
                    ret.Add(new npIDName() { 
                        OIDStr = q.GetValueString(0), 
                        Code = q.GetValueString(1), 
                        Name = q.GetValueString(2), 
                        ExName = q.GetValueString(3)
                    });
                }
            }
            // The SQL has no ORDER BY, so the ordering comes only from this in-memory sort by
            // Name.
            ret = ret.OrderBy(o => o.Name).ToList();
            return ret;
        }

        /// <summary>
        /// Resolves a warehouse code to its OID for the active company. When there is no match, it
        /// returns a blank npIDName whose Code is not set. On a match, OID and Code are set but
        /// Name is left empty.
        /// </summary>
        public npIDName GetWarehouse(string code)
        {
            npIDName ret = new npIDName();
            string sql = string.Format("select OID from Warehouse where Code = '{1}' and Company = {0} ",
                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                EscapeSql(code)
                );
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (q.Read())
                {
                    ret.OID = q.GetValueInt32(0).Value;
                    ret.Code = code;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns, for one product, the total base quantity on slips of type 10 or 30 minus the
        /// total on slips of type 11 or 31, leaving out the slip eSlipOID. For example, totals of
        /// 12 and 5 give 7.
        /// </summary>
        public double GetWarehouseUsageAmount(int productOID, string eSlipOID)
        {
            double ret = 0.0;
            // SUM yields NULL when no rows match. The HasValue check then leaves ret at 0.0
            // instead of failing.
            string sql = string.Format(@"select sum(BaseQuantity) from EProductSlipTransaction " +
                    @"where Slip in (select OID from EProductSlip where Type in (10, 30)) and Company = {0} and Product = {1} and Slip <> '{2}' ",
                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                productOID,
                EscapeSql(eSlipOID));

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (q.Read())
                {
                    if (q.GetValueDouble(0).HasValue)
                    {
                        ret = (double)q.GetValueDouble(0).Value;
                    }
                }
            }

            // The second total is subtracted from the first. When it is NULL, the first total is
            // returned unchanged.
            sql = string.Format(@"select sum(BaseQuantity) from EProductSlipTransaction " +
                    @"where Slip in (select OID from EProductSlip where Type in (11, 31)) and Company = {0} and Product = {1} and Slip <> '{2}' ",
                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                productOID,
                EscapeSql(eSlipOID));

            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (q.Read())
                {
                    if (q.GetValueDouble(0).HasValue)
                    {
                        ret = ret - (double)q.GetValueDouble(0).Value;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns one entry per product with its stored amount in the default warehouse, which is
        /// read from the PRM_DEFWH parameter. Products with no balance row get 0.
        /// </summary>
        public List<tProductBalance> GetWarehouseTotalFirstBalance()
        {
            List<tProductBalance> prBalance = new List<tProductBalance>();
            // Both joins are left joins, so every Product row is kept. When the warehouse code or
            // the balance row is missing, ifnull turns the null amount into 0.
            string sql = string.Format(@"select p.OID, " +
                @"  ifnull(wb.Amount,0) " +
                @"  from Product p " +
                @"  left join Warehouse w on (w.Code = '{1}' and w.Company = {0}) " +
                @"  left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) ",
                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                EscapeSql(Convert.ToString(teltaRia.Core.Helpers.ParamHelper.GetParameterValue(Core.Helpers.ParamHelper.PRM_DEFWH)))
                );
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (q.Read())
                {
                    prBalance.Add(new tProductBalance() { 
                        Product = q.GetValueInt32(0).Value, 
                        Balance = (double)q.GetValueDouble(1).Value 
                    });
                }
            }

            return prBalance;
        }
        
        /// <summary>
        /// Returns the stored amount of one product in the given warehouse. The left joins give 0
        /// when the warehouse or the balance row is missing, and the result is also 0 when the
        /// product does not exist.
        /// </summary>
        public double GetProductWarehouseBalance(int productOID, string whCode)
        {
            double ret = 0.0;
            string sql = string.Format(@"select " +
                    @"  ifnull(wb.Amount,0) as balance " +
                    @"  from Product p " +
                    @"  left join Warehouse w on (w.Code = '{1}' and w.Company = {0}) " +
                    @"  left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) " +
                    @"  where p.OID = {2}" ,
                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                EscapeSql(whCode),
                productOID
                );
            // The filter on p.OID yields at most one row per product OID. ret keeps its 0.0
            // default when no row comes back.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (q.Read())
                {
                    ret = (double)q.GetValueDouble(0).Value;
                }
            }

            return ret;
        }

        /// <summary>
        /// Computes each product's working balance in the default warehouse from three parts: the
        /// stored amount, plus unsent, uncanceled type 11 and 31 quantities (c1), minus unsent,
        /// uncanceled type 10 and 30 quantities. Both sums leave out the slip eSlipOID.
        /// </summary>
        public List<tProductBalance> GetWarehouseTotalBalance(string eSlipOID)
        {
            List<tProductBalance> prBalance = new List<tProductBalance>();

            // c1 is a correlated subquery, inserted into the main SQL as {3}. It refers to the
            // outer alias p, so it only works inside that statement.
            string c1 = "(select ifnull(sum(tr.BaseQuantity),0) from EProductSlipTransaction tr, EProductSlip fs where tr.Slip = fs.OID and fs.Type in (11, 31) and fs.IsCanceled=0 and tr.Company = " + ((NSCompany)Application.Current.Properties["ACMP"]).OID.ToString() + " and tr.Product = p.OID and tr.Slip <> '" + EscapeSql(eSlipOID) + "' and fs.IsSend = 0) ";
            // When the boolean parameter P0674 is true, the added term is replaced by the constant
            // 0. The balance is then the stored amount minus the type 10 and 30 total.
            if (teltaRia.Core.Helpers.ParamHelper.GetBoolParameterValue("P0674"))
            {
                c1 = " 0 ";
            }

            // Example: a stored amount of 50, a c1 of 8 and a type 10 and 30 total of 20 give 50 +
            // 8 - 20 = 38. ifnull keeps each part at 0 when it has no rows.
            string sql = string.Format(@"select p.OID, " +
                @"  (ifnull(wb.Amount,0) " +
                @"  + {3}) " +
                @"  - (select ifnull(sum(tr.BaseQuantity),0) from EProductSlipTransaction tr, EProductSlip fs where tr.Slip = fs.OID and fs.IsCanceled = 0 and fs.Type in (10, 30) and tr.Company = {0} and tr.Product = p.OID and tr.Slip <> '{2}' and fs.IsSend = 0 and fs.IsCanceled=0) " +
                @"  from Product p " +
                @"  left join Warehouse w on (w.Code = '{1}' and w.Company = {0}) " +
                @"  left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) ",
                ((NSCompany)Application.Current.Properties["ACMP"]).OID,
                EscapeSql(Convert.ToString(teltaRia.Core.Helpers.ParamHelper.GetParameterValue(Core.Helpers.ParamHelper.PRM_DEFWH))),
                EscapeSql(eSlipOID),
                c1
                );
            
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                // One entry is added per Product row, so the list covers every product, including
                // those with a balance of 0.
                while (q.Read())
                {
                    prBalance.Add(new tProductBalance()
                    {
                        Product = q.GetValueInt32(0).Value,
                        Balance = (double)q.GetValueDouble(1).Value
                    });
                }
            }

            return prBalance;
        }
    }
}

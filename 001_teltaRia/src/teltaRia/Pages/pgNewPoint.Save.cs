/*
 * Checks and saves a new or edited point held in `record`, using either a local-only path or a
 * server-verified path. Both save handlers first turn the deepest chosen category picker
 * (`cat1`–`cat5`) into `record.Category`, then run `CheckRecordForMandatory`, and stop on the
 * first warning. `SaveButtonClicked` writes through `odService.SaveNewPoint` and then moves to
 * another page. `SaveVerificatedButtonClicked` posts the record, along with the SMS codes and the
 * earlier `_verificationresult`, to `restServiceManager.PostNewPoint`. On an accepted result it
 * saves locally with the server's OID and code. Both handlers share page state set up elsewhere in
 * the partial class: the pickers, the `sd*` sections, `mandatoryList`, `pbp` and the verification
 * fields.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Essentials;

using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;

using mobileNSCoreLib.Paging.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Helpers;

using Plugin.Geolocator;
using SlideOverKit;
using Acr.UserDialogs;
using ZXing.Net.Mobile.Forms;

namespace teltaRia.Pages
{
    public partial class pgNewPoint : ContentPage, INSPage, IVerificationPage
    {
        /// <summary>
        /// Returns false at the first problem, after raising one warning through OnNotify, or true
        /// if every check passes. Format checks on filled fields run first, then the configured
        /// mandatory checks in `mandatoryList` order. So a badly formatted phone is reported before
        /// a missing name. Empty optional fields skip the format checks entirely.
        /// </summary>
        private bool CheckRecordForMandatory()
        {
            // Tax number length is enforced only when its section exists and is visible, no
            // distributor main customer is set, and a value was typed. For example, "123456789" (9
            // characters) fails, while an empty value passes here and is left to case 4 below.
            if (sdTaxNumber != null && sdTaxNumber.IsVisible && record.DistributorMainCustomer == null && !string.IsNullOrEmpty(record.TaxNumber) && record.TaxNumber.Length != 10)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Vergi No. 10 Karakter olmalıdır!" });
                return false;
            }

            // Identification numbers must be exactly 11 characters, but only when that section is
            // shown and something was entered.
            if (sdIdentification != null && sdIdentification.IsVisible && !string.IsNullOrEmpty(record.IdentificationNo) && record.IdentificationNo.Length != 11)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Kimlik No 11 Karakter olmalıdır!" });
                return false;
            }

            // A null `edPhone` means the phone entry was never built, so no phone format rule
            // applies.
            if (edPhone != null && !string.IsNullOrEmpty(record.Phone))
            {
                if (record.Phone.Length != 11)
                {
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Telefon 11 Karakter olmalıdır!" });
                    return false;
                }
                else if (ParamHelper.GetBoolParameterValue("GALDAVIK_NEWCURR05"))
                {
                    // Indexing positions 0 and 1 is safe here because the length was just
                    // confirmed to be 11.
                    string controlmobile = record.Phone[0].ToString() + record.Phone[1].ToString();
                    if (controlmobile != "05")
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Telefon 05 ile başlamalıdır!" });
                        return false;
                    }
                }
                    
            }
                

            // Applies the same 11-character rule and the same optional "05" prefix rule as the
            // phone check, this time to the mobile phone.
            if(edMobilePhone != null && !string.IsNullOrEmpty(record.MobilePhone))
            {
                if (record.MobilePhone.Length != 11)
                {
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Mobil Telefon 11 Karakter olmalıdır!" });
                    return false;
                }
                else if (ParamHelper.GetBoolParameterValue("GALDAVIK_NEWCURR05"))
                {
                    string controlmobile = record.MobilePhone[0].ToString() + record.MobilePhone[1].ToString();
                    if (controlmobile != "05")
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Mobil Telefon 05 ile başlamalıdır!" });
                        return false;
                    }
                }
            }

            // Each `MandoItem.Field` is a numeric field code. A code with no matching case falls
            // through the switch and is treated as satisfied. The order of the list decides which
            // missing field is reported first.
            for (int i = 0; i < mandatoryList.Count; i++)
            {
                switch(mandatoryList[i].Field)
                {
                    case 0: // Name
                        if (string.IsNullOrEmpty(record.Name))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_NAME + "\n") });
                            return false;
                        }
                        break;
                    case 1: // AlternativeName
                        if (string.IsNullOrEmpty(record.AlternativeName))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_ALTERNATIVENAME + "\n") });
                            return false;
                        }
                        break;
                    case 22: // ContactPerson
                        if (string.IsNullOrEmpty(record.ContactPerson))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, "Yetkili\n") });
                            return false;
                        }
                        break;

                    // A TaxType of -1 counts as empty. Any other number, including 0, passes.
                    case 2: // TaxType
                        if (record.TaxType == -1)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_TAXTYPE + "\n") });
                            return false;
                        }
                        break;
                    // As with the tax number, the tax office is required only while its section is
                    // visible and no distributor main customer is chosen.
                    case 3: // TaxOffice
                        if (sdTaxOffice != null && sdTaxOffice.IsVisible && record.DistributorMainCustomer == null && string.IsNullOrEmpty(record.TaxOffice))
                        {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_TAXOFFICE + "\n") });
                        return false;
                        }
                        break;
                    case 4: // TaxNumber
                        if (sdTaxNumber != null && sdTaxNumber.IsVisible && record.DistributorMainCustomer == null && string.IsNullOrEmpty(record.TaxNumber))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_TAXNUMBER + "\n") });
                            return false;
                        }
                        break;
                    case 5: // IdentificationNo
                        if (sdIdentification != null && sdIdentification.IsVisible && string.IsNullOrEmpty(record.IdentificationNo))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_IDENTIFICATIONNO + "\n") });
                            return false;
                        }
                        break;
                    case 6: // TapdkNo
                        if (string.IsNullOrEmpty(record.TAPDKNo))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, "TAPDK.No\n") });
                            return false;
                        }
                        break;

                    case 7: // Address1
                        if (string.IsNullOrEmpty(record.Address1))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_ADDRESS + "\n") });
                            return false;
                        }
                        break;
                    case 8: // Country
                        if (record.Country == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_COUNTRY + "\n") });
                            return false;
                        }
                        break;
                    case 9: // Province
                        if (record.Province == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_PROVINCE + "\n") });
                            return false;
                        }
                        break;
                    case 10: // District
                        if (record.District == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_DISTRICT + "\n") });
                            return false;
                        }
                        break;
                    // Code 66 checks the tax office chosen as an object. Code 3 checks the typed
                    // tax office text. Both report the same label.
                    case 66: // TaxOfficeID
                        if (sdTaxOfficeID != null && sdTaxOfficeID.IsVisible && record.DistributorMainCustomer == null && record.TaxOfficeID == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_TAXOFFICE + "\n") });
                            return false;
                        }
                        break;
                    case 11: // DistrictName
                        if (string.IsNullOrEmpty(record.DistrictName))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_DISTRICT + "\n") });
                            return false;
                        }
                        break;
                    case 12: // PostalCode
                        if (string.IsNullOrEmpty(record.PostalCode))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_ZIPCODE + "\n") });
                            return false;
                        }
                        break;
                    case 13: // Phone
                        if (string.IsNullOrEmpty(record.Phone))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_PHONENUMBER + "\n") });
                            return false;
                        }
                        break;
                    case 14: // Fax
                        if (string.IsNullOrEmpty(record.Fax))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_FAX + "\n") });
                            return false;
                        }
                        break;
                    case 15: // MobilePhone
                        if (string.IsNullOrEmpty(record.MobilePhone))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_MOBILEPHONE + "\n") });
                            return false;
                        }
                        break;
                    case 16: // EMail
                        if (string.IsNullOrEmpty(record.EMail))
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_EMAIL + "\n") });
                            return false;
                        }
                        break;
                    case 17: // DistributorMainCustomer
                        if (record.DistributorMainCustomer == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_MAINCUSTOMER + "\n") });
                            return false;
                        }
                        break;
                    case 20: // Additional Group 1
                        if (record.AdditionalGroup1 == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_ADDGRP1 + "\n") });
                            return false;
                        }
                        break;
                    case 21: // Additional Group 2
                        if (record.AdditionalGroup2 == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_ADDGRP2 + "\n") });
                            return false;
                        }
                        break;
                    // Needs `record.Images` to be a non-null collection. At least one photo is
                    // required.
                    case 100: // Image
                        if (record.Images.Count == 0)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_PHOTOS + "\n") });
                            return false;
                        }
                        break;
                    // Only Latitude is checked, so a record with a latitude but no longitude
                    // passes this rule.
                    case 110: // Location
                        if (!record.Latitude.HasValue)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_LOCATION + "\n") });
                            return false;
                        }
                        break;
                    case 18: // Category
                        if (record.Category == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, Resx.AppLocalization.LBL_CATEGORY + "\n") });
                            return false;
                        }
                        break;
                    case 119: // Region
                        if (record.Region == null)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, "Bölge\n") });
                            return false;
                        }
                        break;
                    // Looks up the additional field by the item's AddFieldId. The field must exist
                    // on the record for this to work. Only String and Item fields are checked.
                    // Fields of other data types always pass.
                    case 80: // Additional Fields
                        {
                            NSAddFieldValue afv = record.FindAdditionalField(mandatoryList[i].AddFieldId);
                            if (afv.DataType == enumAddFieldType.String && string.IsNullOrEmpty(afv.StringValue))
                            {
                                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, afv.Caption + "\n") });
                                return false;
                            }
                            else if (afv.DataType == enumAddFieldType.Item && afv.Item == null)
                            {
                                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_EMPTYRECORD, afv.Caption + "\n") });
                                return false;
                            }
                        }
                        break;
                }
            }

            return true;
        }
        /// <summary>
        /// Local save path. `isNew` is captured before anything runs, so that a failed attempt can
        /// put OID back to -1 and a retry is still treated as a new record.
        /// </summary>
        private void SaveButtonClicked()
        {
            bool isNew = record.OID == -1;

            try
            {
                // Category is cleared and then rebuilt from the deepest non-null level. For
                // example, with cat1 and cat2 set, cat3 null, `pkCategory3` present and cat2
                // having children, the user gets WARN_COMPLETECATEGORY and nothing is saved. If
                // cat2 had no children, cat2 becomes the category.
                record.Category = null;
                if (cat5 != null)
                {
                    record.Category  = new npIDName() { OID = cat5.OID, Name = cat5.Name };
                }
                else if (cat4 != null)
                {
                    // The level below counts as incomplete only when its picker exists and the
                    // chosen node actually has children to pick from.
                    if (pkCategory5 != null && cat4.Children.Count > 0 && cat5 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat4.OID, Name = cat4.Name };
                }
                else if (cat3 != null)
                {
                    if (pkCategory4 != null && cat3.Children.Count > 0 && cat4 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat3.OID, Name = cat3.Name };
                }
                else if (cat2 != null)
                {
                    if (pkCategory3 != null && cat2.Children.Count > 0 && cat3 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat2.OID, Name = cat2.Name };
                }
                else if (cat1 != null)
                {
                    if (pkCategory2 != null && cat1.Children.Count > 0 && cat2 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat1.OID, Name = cat1.Name };
                }

                // Nothing is written unless every mandatory and format check passes. The third
                // argument is true only for an existing record (OID not -1) whose type is
                // PotentialCustomer.
                if (CheckRecordForMandatory())
                {
                    AppVALVIVIO.odService.SaveNewPoint(record, _isverificationcomplete,
                        record.OID != -1 && record.Type == enumCurrAccType.PotentialCustomer  // Onay islemini geri almayalim.
                    );

                    // The master page stored under the "AMP" application property does the
                    // navigation. Pages opened for an existing record, or reached with
                    // `_availablecurracc` set, go to `pgCurrAcc`. All others go to the SFA route
                    // list.
                    if (_isnoverify)
                    {
                        (Xamarin.Forms.Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgCurrAcc());
                    }
                    else
                    {
                        if (_availablecurracc)
                        {
                            (Xamarin.Forms.Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgCurrAcc());
                        }
                        else
                        {
                            (Xamarin.Forms.Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgRouteList(false, enumRouteListOpenMode.Sfa));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Undoes any OID assigned during the failed save, so the page still holds a new
                // record.
                if (isNew)
                    record.OID = -1;

                // The error is both logged as a system log entry and shown to the user with
                // MSG_ERRWHLSAVE in front.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "SaveButtonClicked() => " + ex.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = Resx.AppLocalization.MSG_ERRWHLSAVE + " " + ex.Message });
            }
        }

        /// <summary>
        /// Server-verified save path. It resolves the category in the same way as
        /// `SaveButtonClicked`, then posts synchronously and handles the reply on the calling
        /// thread. It reads `_verificationresult.SMSID`, so the first verification step must have
        /// filled `_verificationresult`. Otherwise the inner catch reports the exception.
        /// </summary>
        private void SaveVerificatedButtonClicked()
        {
            try
            {
                // Rebuilds the category from the deepest selected level, exactly as in the local
                // save path. An incomplete selection returns before any network call.
                record.Category = null;
                if (cat5 != null)
                {
                    record.Category = new npIDName() { OID = cat5.OID, Name = cat5.Name };
                }
                else if (cat4 != null)
                {
                    if (pkCategory5 != null && cat4.Children.Count > 0 && cat5 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat4.OID, Name = cat4.Name };
                }
                else if (cat3 != null)
                {
                    if (pkCategory4 != null && cat3.Children.Count > 0 && cat4 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat3.OID, Name = cat3.Name };
                }
                else if (cat2 != null)
                {
                    if (pkCategory3 != null && cat2.Children.Count > 0 && cat3 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat2.OID, Name = cat2.Name };
                }
                else if (cat1 != null)
                {
                    if (pkCategory2 != null && cat1.Children.Count > 0 && cat2 == null)
                    {
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    else
                        record.Category = new npIDName() { OID = cat1.OID, Name = cat1.Name };
                }

                // The loading dialog is created only after validation succeeds, so no validation
                // warning ever appears behind a spinner.
                if (CheckRecordForMandatory())
                {
                    // `pbp` must be hidden, disposed and nulled on every path. That happens right
                    // after the post returns and again in the catch below.
                    pbp = UserDialogs.Instance.Loading(Resx.AppLocalization.LBL_LOADING, null, null, true, null);
                    pbp.Show();

                    try
                    {
                        // The tax type is remapped only for the request: 2 is sent as 5, and
                        // `record.TaxType` keeps its own value.
                        int taxtype = record.TaxType;
                        if(taxtype == 2)
                        {
                            taxtype = 5;
                        }

                        // When the REGIONASDISTRICTDEPEND parameter is on and the region code has
                        // a hyphen, only the second segment is sent. For example, "34-07" becomes
                        // "07" and "34-07-1" also becomes "07". Without a region, AddCustom6 is
                        // sent as null.
                        string districtcode = record.Region != null ? record.Region.Code : null;
                        if(ParamHelper.GetBoolParameterValue("REGIONASDISTRICTDEPEND"))
                        {
                            if (!string.IsNullOrEmpty(districtcode) && districtcode.Contains("-"))
                            {
                                districtcode = districtcode.Split('-')[1];
                            }
                        }

                        // Any of these lookups may return null. The fields below fall back to ""
                        // for them, while AddCustom9 and AddCustom10 use null propagation and may
                        // be sent as null.
                        NSAddFieldValue af1 = record.FindAdditionalFieldByCode("MD-002");
                        NSAddFieldValue af2 = record.FindAdditionalFieldByCode("MD-003");
                        NSAddFieldValue af3 = record.FindAdditionalFieldByCode("MD-004");
                        NSAddFieldValue af4 = record.FindAdditionalFieldByCode("MD-005");

                        // A fresh GUID is stored on the record before the post, so the request and
                        // the later local save carry the same NOID. Each attempt gets a new one.
                        record.NOID = Guid.NewGuid().ToString();

                        _secondverificationresult = AppVALVIVIO.restServiceManager.PostNewPoint(new raNewPoint()
                        {
                            OID = record.OID,
                            Name = record.Name,
                            AlternativeName = record.AlternativeName,
                            ContactPerson = record.ContactPerson,
                            TaxType = taxtype,
                            TaxNumber = record.TaxNumber,
                            TaxOffice = record.TaxOffice,
                            TaxOfficeID = record.TaxOfficeID != null ? record.TaxOfficeID.OIDStr : null,
                            Country = record.Country != null ? record.Country.OIDStr : null,
                            Province = record.Province != null ? record.Province.OIDStr : null,
                            District = record.District != null ? record.District.OIDStr : null,
                            DistrictName = record.DistrictName,
                            MobilePhone = record.MobilePhone,
                            IdentificationNo = record.IdentificationNo,
                            EMail = record.EMail,
                            Category = record.Category != null ? (int?)record.Category.OID : null,
                            Address1 = record.Address1,
                            Address2 = record.Address2,

                            SMSID = _verificationresult.SMSID,
                            SmsCode = _smsCode,
                            SmsCode2 = _smsCode2,
                            NOID = record.NOID,

                            AddCustom4 = af1 != null ? af1.Item?.Code : "",
                            AddCustom5 = af2 != null ? af2.StringValue : "",
                            AddCustom6 = record.Region != null ? districtcode : null,
                            AddCustom7 = af3 != null ? af3.IntegerValue.ToString() : "",
                            AddCustom8 = af4 != null ? af4.StringValue : "",
                            AddCustom9 = record.FindAdditionalFieldByCode("MD-006")?.Item?.Code,
                            AddCustom10 = record.FindAdditionalFieldByCode("MD-007")?.StringValue,
                            DistributorMainCustomer = record.DistributorMainCustomer != null ? record.DistributorMainCustomer.OID : -1
                        });

                        // The dialog is closed before the result is examined, so the alerts below
                        // are not hidden behind it.
                        if (pbp != null)
                        {
                            pbp.Hide();
                            pbp.Dispose();
                            pbp = null;
                        }

                        // Both "OK" and "x100" are accepted as success. Any other code is reported
                        // to the user and nothing is saved locally.
                        if (_secondverificationresult.ResultCode == "OK" || _secondverificationresult.ResultCode == "x100")
                        {
                            try
                            {
                                // The verified flag and the server's OID and code are set before
                                // the local save. If `OID` has no value, `.Value` throws, and the
                                // catch below logs and shows the alert.
                                _isverificationcomplete = true;
                                record.OID = _secondverificationresult.OID.Value;
                                record.AppliedCode = _secondverificationresult.Code;

                                // Passes true as the verification flag, and the same
                                // PotentialCustomer condition as the local path.
                                AppVALVIVIO.odService.SaveNewPoint(record, true,
                                    record.OID != -1 && record.Type == enumCurrAccType.PotentialCustomer  // Onay islemini geri almayalim.
                                );                                

                                // Detaches the page's bindings once the server-assigned values are
                                // stored.
                                BindingContext = null;
                            }
                            catch (Exception exc)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + exc.Message);
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    DisplayAlert(Resx.AppLocalization.LBL_WARN, exc.Message, Resx.AppLocalization.LBL_CLOSE);
                                });
                            }

                            // Navigation to the route list runs even when the local save failed.
                            // Any navigation exception is ignored.
                            try
                            {
                                (Xamarin.Forms.Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgRouteList(false, enumRouteListOpenMode.Sfa));

                            }
                            catch {}
                        }
                        else
                        {
                            // The server's ResultString is logged, and the user sees
                            // "code:message" in an alert posted to the main thread.
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + _secondverificationresult.ResultString);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DisplayAlert(Resx.AppLocalization.LBL_WARN, _secondverificationresult.ResultCode + ":" + _secondverificationresult.ResultString , Resx.AppLocalization.LBL_CLOSE);
                            });
                        }
                    }
                    catch (Exception exc)
                    {
                        // Covers failures while building the request, posting it, or reading the
                        // result. The dialog is released here as well, so it never stays open
                        // after an exception.
                        if (pbp != null)
                        {
                            pbp.Hide();
                            pbp.Dispose();
                            pbp = null;
                        }

                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + exc.Message);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = exc.Message });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the category step and in `CheckRecordForMandatory`, for
                // example a missing mandatory additional field.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + ex.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = Resx.AppLocalization.MSG_ERRWHLSAVE + " " + ex.Message });
            }
        }
    }
}

/*
 * Refreshes the new-point form each time the page appears. It restores additional-field picks and
 * a chosen current account from Application.Current.Properties, fills the record's address,
 * province, district and category chain, and updates the five category buttons. It also attaches
 * the category click handlers, which OnDisappearing detaches again. CheckButtonClicked sends the
 * form to the REST service, copies back any returned address data, and by result code either saves
 * at once, opens the SMS verification popup, or shows a warning. CheckSMSVerification receives the
 * two codes and picks the save path by _availablecurracc, while record, the cat1–cat5 fields and
 * pbp carry state between these steps.
 */
using ImageCircle.Forms.Plugin.Abstractions;
using Plugin.FilePicker.Abstractions;
using SlideOverKit;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Acr.UserDialogs;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Resx;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Core.Helpers;
using teltaRia.Core.Data;
using Rg.Plugins.Popup.Extensions;
using teltaRia.Pages.Popups;

namespace teltaRia.Pages
{
    public partial class pgNewPoint : ContentPage, INSPage, IVerificationPage
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Each button's ClassId is an additional-field code, and its pick is read from the
            // property "ADDFIELD_" plus that code; for ClassId "MD-001" the key is
            // "ADDFIELD_MD-001". Only buttons with a stored, non-null value are changed.
            foreach (Button bt in btnAddFields)
            {
                if (Application.Current.Properties.ContainsKey("ADDFIELD_" + bt.ClassId) && Application.Current.Properties["ADDFIELD_" + bt.ClassId] != null)
                {
                    NSAddFieldValue afv = record.FindAdditionalFieldByCode(bt.ClassId);
                    // The stored value is turned into a string with Convert.ToString and matched
                    // against each item's Code, so the first item with that code becomes the
                    // field's selection and its Name becomes the button text.
                    afv.Item = afv.Items.Find(x => x.Code == Convert.ToString(Application.Current.Properties["ADDFIELD_" + bt.ClassId]));
                    bt.Text = afv.Item.Name;
                }
            }

            // The "CST" property holds the chosen current account, and everything up to the end of
            // this block runs only when it is set and btnCurrAcc exists. The as-cast yields null
            // if the stored object is not an NSCurrAcc.
            if (btnCurrAcc != null && Application.Current.Properties.ContainsKey("CST") && Application.Current.Properties["CST"] != null)
            {
                NSCurrAcc currAccn = Application.Current.Properties["CST"] as NSCurrAcc;
                // The account name is split on commas, and the second part, trimmed, becomes the
                // point name. For example, "100, Corner Shop" gives "Corner Shop", while a name
                // with no comma is used whole. The button itself always shows the full name.
                string[] strvalues = currAccn.Name.Split(',');
                btnCurrAcc.Text = currAccn.Name;
                string cstname = "";
                if (strvalues.Length > 1)
                    cstname = strvalues[1].Trim();
                else
                    cstname = currAccn.Name;
                // The distributor's main customer keeps the full, unsplit name together with the
                // account OID, and CheckButtonClicked later sends that OID.
                record.DistributorMainCustomer = new npIDName { OID = currAccn.OID, Name = currAccn.Name }; 
                // errors is a stage marker that the catch block puts in front of the exception
                // message. "1" covers the address copy, "2" the province lookup, "3" the district
                // match, "4;" the step after location and "5" the category load. A failure inside
                // GetDistricts, for example, is reported as "2-" plus the message.
                string errors = "1";
                try
                {
                    record.Address1 = currAccn.Address1;
                    record.Address2 = currAccn.Address2;
                    record.ContactPerson = currAccn.ContactPerson;
                    record.Name = cstname;
                    errors = "2";
                    // Provinces are reloaded only when a country is already set. The account's A2
                    // is matched to a province Code and A3 to a district Code, and each match also
                    // stores that code as the record's default.
                    if (record.Country != null)
                    {
                        record.Provinces = AppVALVIVIO.odService.GetProvinces(record.Country.OIDStr);
                        if (!string.IsNullOrEmpty(currAccn.A2))
                        {
                            record.Province = record.Provinces.Find(x => x.Code == currAccn.A2);
                            if (record.Province != null)
                            {
                                record.defProvince = record.Province.Code;
                                // Districts depend on the resolved province's OIDStr, so they can
                                // only be loaded after the province match succeeds. If A2 matches
                                // nothing, the district list and district are left unchanged.
                                record.Districts = AppVALVIVIO.odService.GetDistricts(record.Province.OIDStr);
                                errors = "3";
                                if (!string.IsNullOrEmpty(currAccn.A3))
                                {
                                    record.District = record.Districts.Find(x => x.Code == currAccn.A3);
                                    if (record.District != null)
                                        record.defDistrict = record.District.Code;
                                }
                            }
                        }
                    }
                    errors = "4;";

                    // A1 is passed to GetCurrAccCategoryByOid as a category OID, and an empty A1
                    // leaves the record's category and the category buttons unchanged.
                    if (!string.IsNullOrEmpty(currAccn.A1))
                    {
                        errors = "5";
                        record.Category = AppVALVIVIO.odService.GetCurrAccCategoryByOid(currAccn.A1);
                        if (record.Category != null)
                        {
                            // cati collects the path upward from the found category: first the
                            // category itself, then its parent, grandparent and so on, up to six
                            // entries. The outer loop stops at the first entry of categories for
                            // which FindnpCategory returns a node, because every path through the
                            // match ends in a break.
                            List<int> cati = new List<int>();
                            foreach (npCategory cati2 in categories)
                            {
                                npCategory na = ConditionHelper.FindnpCategory(cati2, record.Category.OID);
                                if (na != null)
                                {
                                    cati.Add(na.OID);
                                    if (na.Parent == null)
                                        break;
                                    cati.Add(na.Parent.OID);
                                    if (na.Parent.Parent == null)
                                        break;
                                    cati.Add(na.Parent.Parent.OID);
                                    if (na.Parent.Parent.Parent == null)
                                        break;
                                    cati.Add(na.Parent.Parent.Parent.OID);
                                    if (na.Parent.Parent.Parent.Parent == null)
                                        break;
                                    cati.Add(na.Parent.Parent.Parent.Parent.OID);
                                    if (na.Parent.Parent.Parent.Parent.Parent == null)
                                        break;
                                    cati.Add(na.Parent.Parent.Parent.Parent.Parent.OID);
                                    break;
                                }
                            }

                            // Reversing cati puts the root first, and kk maps each level to a
                            // field: the root goes to cat1, the next level to cat2, and so on up
                            // to cat5. A sixth entry gets no field. For a category C under B under
                            // root A, cati is [C, B, A], which gives cat1=A, cat2=B and cat3=C,
                            // while cat4 and cat5 keep whatever they held before.
                            if (cati.Count > 0)
                            {
                                int kk = 0;
                                foreach (int ci in cati.Reverse<int>())
                                {
                                    if (kk == 0)
                                    {
                                        // Each level looks its OID up again across all entries of
                                        // categories to get the node object, stopping at the first
                                        // non-null result.
                                        foreach (npCategory n in categories)
                                        {
                                            cat1 = ConditionHelper.FindnpCategory(n, ci);
                                            if (cat1 != null)
                                                break;
                                        }
                                    }
                                    else if (kk == 1)
                                    {
                                        foreach (npCategory n in categories)
                                        {
                                            cat2 = ConditionHelper.FindnpCategory(n, ci);
                                            if (cat2 != null)
                                                break;
                                        }
                                    }
                                    else if (kk == 2)
                                    {
                                        foreach (npCategory n in categories)
                                        {
                                            cat3 = ConditionHelper.FindnpCategory(n, ci);
                                            if (cat3 != null)
                                                break;
                                        }
                                    }
                                    else if (kk == 3)
                                    {
                                        foreach (npCategory n in categories)
                                        {
                                            cat4 = ConditionHelper.FindnpCategory(n, ci);
                                            if (cat4 != null)
                                                break;
                                        }
                                    }
                                    else if (kk == 4)
                                    {
                                        foreach (npCategory n in categories)
                                        {
                                            cat5 = ConditionHelper.FindnpCategory(n, ci);
                                            if (cat5 != null)
                                                break;
                                        }
                                    }
                                    kk++;
                                }
                            }
                            // Each filled level shows its name cut to _maxstrlen characters, shows
                            // its remove button and reveals the next level's stack, so the user
                            // can choose one level deeper. cat5 is the last level and reveals
                            // nothing further.
                            if (cat1 != null)
                            {
                                pkCategory.Text = (cat1.Name.Length > _maxstrlen) ? cat1.Name.Substring(0, _maxstrlen) : cat1.Name;
                                btCatRemove.IsVisible = true;
                                stackCat2.IsVisible = true;
                            }
                            if (cat2 != null)
                            {
                                pkCategory2.Text = (cat2.Name.Length > _maxstrlen) ? cat2.Name.Substring(0, _maxstrlen) : cat2.Name;
                                btCat2Remove.IsVisible = true;
                                stackCat3.IsVisible = true;
                            }
                            if (cat3 != null)
                            {
                                pkCategory3.Text = (cat3.Name.Length > _maxstrlen) ? cat3.Name.Substring(0, _maxstrlen) : cat3.Name;
                                btCat3Remove.IsVisible = true;
                                stackCat4.IsVisible = true;
                            }
                            if (cat4 != null)
                            {
                                pkCategory4.Text = (cat4.Name.Length > _maxstrlen) ? cat4.Name.Substring(0, _maxstrlen) : cat4.Name;
                                btCat4Remove.IsVisible = true;
                                stackCat5.IsVisible = true;
                            }
                            if (cat5 != null)
                            {
                                pkCategory5.Text = (cat5.Name.Length > _maxstrlen) ? cat5.Name.Substring(0, _maxstrlen) : cat5.Name;
                                btCat5Remove.IsVisible = true;
                            }
                        }
                    }

                    // Setting BindingContext to null and then back to record makes the bindings
                    // re-read every record property changed above. Setting the same object again
                    // without the null step would not re-apply them.
                    BindingContext = null;

                    // defCountry fills the country only when none is chosen. Because this sits
                    // inside the current-account block, it is applied only when a "CST" account is
                    // stored.
                    if (!string.IsNullOrEmpty(defCountry))
                    {
                        if (record.Country == null)
                            record.Country = record.Countries.Find(x => x.Code == defCountry);
                    }

                    BindingContext = record;
                }
                catch (Exception ex)
                {
                    // Any failure in the fill is reported as a page error notification with its
                    // stage marker, and the controls stay as they were at the point of failure.
                    OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = errors + "-" + ex.Message });
                }
            }
            // Handlers are attached on every appearing, and OnDisappearing removes the same ones,
            // so each appear/disappear pair leaves no extra subscription. The null checks allow
            // layouts without some controls, and any exception here is silently ignored.
            try
            {
                if (pkCategory != null)
                    pkCategory.Clicked += PkCategory_Clicked;
                if (pkCategory2 != null)
                    pkCategory2.Clicked += PkCategory2_Clicked;
                if (pkCategory3 != null)
                    pkCategory3.Clicked += PkCategory3_Clicked;
                if (pkCategory4 != null)
                    pkCategory4.Clicked += PkCategory4_Clicked;
                if (pkCategory5 != null)
                    pkCategory5.Clicked += PkCategory5_Clicked;
                if (btCatRemove != null)
                    btCatRemove.Clicked += BtCatRemove_Clicked;
                if (btCat2Remove != null)
                    btCat2Remove.Clicked += BtCat2Remove_Clicked;
                if (btCat3Remove != null)
                    btCat3Remove.Clicked += BtCat3Remove_Clicked;
                if (btCat4Remove != null)
                    btCat4Remove.Clicked += BtCat4Remove_Clicked;
                if (btCat5Remove != null)
                    btCat5Remove.Clicked += BtCat5Remove_Clicked;
            }
            catch { }
        }

        /// <summary>
        /// Detaches exactly the handlers OnAppearing attached, before the base call, so repeated
        /// visits do not stack up duplicate click handlers.
        /// </summary>
        protected override void OnDisappearing()
        {
            try
            {
                if (pkCategory != null)
                    pkCategory.Clicked -= PkCategory_Clicked;
                if (pkCategory2 != null)
                    pkCategory2.Clicked -= PkCategory2_Clicked;
                if (pkCategory3 != null)
                    pkCategory3.Clicked -= PkCategory3_Clicked;
                if (pkCategory4 != null)
                    pkCategory4.Clicked -= PkCategory4_Clicked;
                if (pkCategory5 != null)
                    pkCategory5.Clicked -= PkCategory5_Clicked;
                if (btCatRemove != null)
                    btCatRemove.Clicked -= BtCatRemove_Clicked;
                if (btCat2Remove != null)
                    btCat2Remove.Clicked -= BtCat2Remove_Clicked;
                if (btCat3Remove != null)
                    btCat3Remove.Clicked -= BtCat3Remove_Clicked;
                if (btCat4Remove != null)
                    btCat4Remove.Clicked -= BtCat4Remove_Clicked;
                if (btCat5Remove != null)
                    btCat5Remove.Clicked -= BtCat5Remove_Clicked;
            }
            catch { }
            base.OnDisappearing();
        }

        public void RefreshPage()
        {

        }

        /// <summary>
        /// Stores both SMS codes in fields for the save methods to read. It then calls the update
        /// save when _availablecurracc is set, or the new-point save otherwise.
        /// </summary>
        public void CheckSMSVerification(string smsCode, string smsCode2)
        {
            _smsCode = smsCode;
            _smsCode2 = smsCode2;
            if (_availablecurracc)
                SaveUpdateVerificatedButtonClicked();
            else
                SaveVerificatedButtonClicked();
        }

        private void CheckButtonClicked()
        {
            // The loading dialog is kept in pbp so every exit path can hide it, dispose it and set
            // it to null. The exception path checks for null because the success path may already
            // have disposed it.
            pbp = UserDialogs.Instance.Loading(AppLocalization.LBL_LOADING);
            pbp.Show();
            try
            {
                // A tax type of 2 is sent as 5. Only the local copy changes and record.TaxType
                // keeps its value, so the address override below applies when record.TaxType is 2
                // or 5.
                int TaxType = record.TaxType;
                if (TaxType == 2)
                    TaxType = 5;
                // Optional references are sent as their OIDStr, or null when unset. Additional
                // fields MD-001 to MD-007 map to AddCustom3–5 and 7–10: choice fields send the
                // selected item's Code, text fields send StringValue, and MD-004 sends
                // IntegerValue as text. A missing field gives null, and no main customer gives -1.
                _verificationresult = AppVALVIVIO.restServiceManager.CheckNewPoint(new raNewPoint
                {
                    Name = record.Name,
                    AlternativeName = record.AlternativeName,
                    TaxType = TaxType,
                    ContactPerson = record.ContactPerson,
                    TaxNumber = record.TaxNumber,
                    TaxOffice = record.TaxOffice,
                    TaxOfficeID = (record.TaxOfficeID != null ? record.TaxOfficeID.OIDStr : null),
                    Country = (record.Country != null ? record.Country.OIDStr : null),
                    Province = (record.Province != null ? record.Province.OIDStr : null),
                    District = (record.District != null ? record.District.OIDStr : null),
                    DistrictName = record.DistrictName,
                    MobilePhone = record.MobilePhone,
                    IdentificationNo = record.IdentificationNo,
                    EMail = record.EMail,
                    Category = (record.Category != null ? (int?)record.Category.OID : null),
                    Address1 = record.Address1,
                    Address2 = record.Address2,
                    AddCustom3 = (record.FindAdditionalFieldByCode("MD-001")?.Item?.Code),
                    AddCustom4 = (record.FindAdditionalFieldByCode("MD-002")?.Item?.Code),
                    AddCustom5 = (record.FindAdditionalFieldByCode("MD-003")?.StringValue),
                    AddCustom7 = (record.FindAdditionalFieldByCode("MD-004")?.IntegerValue.ToString()),
                    AddCustom8 = (record.FindAdditionalFieldByCode("MD-005")?.StringValue),
                    AddCustom9 = (record.FindAdditionalFieldByCode("MD-006")?.Item?.Code),
                    AddCustom10 = (record.FindAdditionalFieldByCode("MD-007")?.StringValue),
                    DistributorMainCustomer = (record.DistributorMainCustomer != null ? record.DistributorMainCustomer.OID : -1)
                });
                // A null result only closes the loading dialog and shows the user nothing.
                if (_verificationresult != null)
                {
                    pbp.Hide();
                    pbp.Dispose();
                    pbp = null;
                    // For tax type 5, a returned address replaces Address1 and clears Address2.
                    // Province and district are matched by code, and districts are reloaded for
                    // the new province before the district lookup. If the province code matches
                    // nothing, the district is searched in the existing district list.
                    if (TaxType == 5 && !string.IsNullOrEmpty(_verificationresult.Address))
                    {
                        record.Address1 = _verificationresult.Address;
                        record.Address2 = "";
                        if (!string.IsNullOrEmpty(_verificationresult.Province))
                        {
                            npIDName np = record.Provinces.Find(x => x.Code == _verificationresult.Province);
                            if (np != null)
                            {
                                record.Province = np;
                                record.Districts = AppVALVIVIO.odService.GetDistricts(np.OIDStr);
                            }
                        }
                        if (!string.IsNullOrEmpty(_verificationresult.District))
                        {
                            npIDName npd = record.Districts.Find(x => x.Code == _verificationresult.District);
                            if (npd != null)
                            {
                                record.District = npd;
                            }
                        }
                    }
                    // "x0" saves directly on the main thread without SMS verification.
                    if (_verificationresult.ResultCode == "x0")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SaveVerificatedButtonClicked();
                        });
                    }
                    else if (_verificationresult.ResultCode == "8" ||
                        _verificationresult.ResultCode == "x1" ||
                        _verificationresult.ResultCode == "x2" ||
                        _verificationresult.ResultCode == "x3")
                    {
                        // Codes "8" and "x1"–"x3" are logged as errors and then lead to the SMS
                        // popup. Every code except "8" also shows a warning first, formatted as
                        // the code, "(2):" and the text, for example "x1(2):" followed by the
                        // message.
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "CheckButtonClicked(1) => " + _verificationresult.ResultString);
                        if(_verificationresult.ResultCode != "8")
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DisplayAlert(AppLocalization.LBL_WARN, _verificationresult.ResultCode + "(2):" + _verificationresult.ResultString, AppLocalization.LBL_CLOSE);
                            });
                        }

                        // The popup gets the SMS id, this page and the result code, and it is
                        // pushed without waiting for the warning to be closed.
                        Navigation.PushPopupAsync(new ppSMSVerification(_verificationresult.SMSID, this, _verificationresult.ResultCode));
                    }
                    else if (_verificationresult.ResultCode == "VERIFICATION")
                    {
                        // "VERIFICATION" first copies the returned name, and any returned address,
                        // province and district, into the record on the main thread. It then opens
                        // the SMS popup from that same main-thread callback.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            record.Name = _verificationresult.Name;
                            if (!string.IsNullOrEmpty(_verificationresult.Address))
                            {
                                record.Address1 = _verificationresult.Address;
                                record.Address2 = "";
                                if (!string.IsNullOrEmpty(_verificationresult.Province))
                                {
                                    npIDName np = record.Provinces.Find(x => x.Code == _verificationresult.Province);
                                    if (np != null)
                                    {
                                        record.Province = np;
                                        record.Districts = AppVALVIVIO.odService.GetDistricts(np.OIDStr);
                                    }
                                }
                                if (!string.IsNullOrEmpty(_verificationresult.District))
                                {
                                    npIDName npd = record.Districts.Find(x => x.Code == _verificationresult.District);
                                    if (npd != null)
                                    {
                                        record.District = npd;
                                    }
                                }
                            }

                            Navigation.PushPopupAsync(new ppSMSVerification(_verificationresult.SMSID, this, _verificationresult.ResultCode));
                        });
                    }
                    else
                    {
                        // Any other result code is logged and shown as a warning tagged "(3)".
                        // Nothing is saved and no popup opens.
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "CheckButtonClicked(1) => " + _verificationresult.ResultString);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayAlert(AppLocalization.LBL_WARN, _verificationresult.ResultCode + "(3):" + _verificationresult.ResultString, AppLocalization.LBL_CLOSE);
                        });
                    }
                    
                }
                else
                {
                    if (pbp != null)
                    {
                        pbp.Hide();
                        pbp.Dispose();
                        pbp = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception closes the dialog if it is still open and logs the message tagged
                // "(2)". It then shows the error as a page notification on the main thread.
                if (pbp != null)
                {
                    pbp.Hide();
                    pbp.Dispose();
                    pbp = null;
                }
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "CheckButtonClicked(2) => " + ex.Message);
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = ex.Message });
                });
            }
        }
    }
}

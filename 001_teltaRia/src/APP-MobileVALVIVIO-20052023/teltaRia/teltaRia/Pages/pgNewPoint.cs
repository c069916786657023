using mobileNSCoreLib.Paging;
using teltaRia;
using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Models;
using teltaRia.Pages;
using teltaRia.Pages.Controls;
using teltaRia.Pages.Popups;
using teltaRia.Pages.StdPages;
using teltaRia.Resx;
using System;
using Acr.UserDialogs;
using DLToolkit.Forms.Controls;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgNewPoint : ContentPage, INSPage, IVerificationPage
    {
        private void CheckButtonClicked()
        {
            pbp = UserDialogs.Instance.Loading(AppLocalization.LBL_LOADING, null, null, true);
            pbp.Show();

            try
            {
                int _taxtype = record.TaxType;

                if (_taxtype == 2) _taxtype = 5;

                raNewPoint _rec = new raNewPoint
                {
                    Name = record.Name,
                    AlternativeName = record.AlternativeName,
                    TaxType = _taxtype,
                    ContactPerson = record.ContactPerson,
                    TaxNumber = record.TaxNumber,
                    TaxOffice = record.TaxOffice,
                    TaxOfficeID = (record.TaxOfficeID == null) ? null : record.TaxOfficeID.OIDStr,
                    Country = (record.Country == null) ? null : record.Country.OIDStr,
                    Province = (record.Province == null) ? null : record.Province.OIDStr,
                    District = (record.District == null) ? null : record.District.OIDStr,
                    DistrictName = record.DistrictName,
                    MobilePhone = record.MobilePhone,
                    IdentificationNo = record.IdentificationNo,
                    EMail = record.EMail,
                    Category = (record.Category == null) ? (Nullable<int>)null : record.Category.OID,
                    Address1 = record.Address1,
                    Address2 = record.Address2,
                    AddCustom6 = (record.Region == null) ? null : record.Region.Code,
                    AddCustom7 = record.FindAdditionalFieldByCode("MD-004")?.IntegerValue.ToString(),
                    AddCustom8 = record.FindAdditionalFieldByCode("MD-005")?.StringValue,
                    AddCustom9 = record.FindAdditionalFieldByCode("MD-006")?.Item?.Code,
                    AddCustom10 = record.FindAdditionalFieldByCode("MD-007")?.StringValue,
                    DistributorMainCustomer = (record.DistributorMainCustomer == null) ? (Nullable<int>)null : record.DistributorMainCustomer.OID
                };

                _verificationresult = AppVALVIVIO.restServiceManager.CheckNewPoint(_rec);

                if (_verificationresult != null)
                {
                    pbp.Hide();
                    pbp.Dispose();
                    pbp = null;

                    if (_taxtype == 5 && !string.IsNullOrEmpty(_verificationresult.Address))
                    {
                        record.Address1 = _verificationresult.Address;
                        record.Address2 = "";

                        if (!string.IsNullOrEmpty(_verificationresult.Province))
                        {
                            var _province = record.Provinces.Find(x => x.Code == _verificationresult.Province);

                            if (_province != null)
                            {
                                record.Province = _province;
                                record.Districts = AppVALVIVIO.odService.GetDistricts(_province.OIDStr);
                            }
                        }

                        if (!string.IsNullOrEmpty(_verificationresult.District))
                        {
                            var _district = record.Districts.Find(x => x.Code == _verificationresult.District);

                            if (_district != null)
                            {
                                record.District = _district;
                            }
                        }
                    }

                    if (_verificationresult.ResultCode == "x0")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SaveUpdateVerificatedButtonClicked();
                        });
                    }
                    else if (_verificationresult.ResultCode == "x1" || _verificationresult.ResultCode == "x2" || _verificationresult.ResultCode == "x3")
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "CheckButtonClicked(1) => " + _verificationresult.ResultString, null, null);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayAlert(AppLocalization.LBL_WARN, _verificationresult.ResultCode + "(2):" + _verificationresult.ResultString, AppLocalization.LBL_CLOSE);
                        });

                        Navigation.PushPopupAsync(new ppSMSVerification(_verificationresult.SMSID, this, _verificationresult.ResultCode), false);
                    }
                    else if (_verificationresult.ResultCode == "VERIFICATION")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            record.Name = _verificationresult.Name;

                            if (!string.IsNullOrEmpty(_verificationresult.Address))
                            {
                                record.Address1 = _verificationresult.Address;
                                record.Address2 = "";

                                if (!string.IsNullOrEmpty(_verificationresult.Province))
                                {
                                    var _province = record.Provinces.Find(x => x.Code == _verificationresult.Province);

                                    if (_province != null)
                                    {
                                        record.Province = _province;
                                        record.Districts = AppVALVIVIO.odService.GetDistricts(_province.OIDStr);
                                    }
                                }

                                if (!string.IsNullOrEmpty(_verificationresult.District))
                                {
                                    var _district = record.Districts.Find(x => x.Code == _verificationresult.District);

                                    if (_district != null)
                                    {
                                        record.District = _district;
                                    }
                                }
                            }

                            Navigation.PushPopupAsync(new ppSMSVerification(_verificationresult.SMSID, this, _verificationresult.ResultCode), false);
                        });
                    }
                    else
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "CheckButtonClicked(1) => " + _verificationresult.ResultString, null, null);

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
            catch (Exception ex2)
            {
                if (pbp != null)
                {
                    pbp.Hide();
                    pbp.Dispose();
                    pbp = null;
                }

                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.NewPoint, null, "CheckButtonClicked(2) => " + ex2.Message, null, null);

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnNotify(new NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Exception,
                        Data = ex2.Message
                    });
                });
            }         
        }

        public class PhotoTemplate : FlowViewCell
        {
            public PhotoTemplate()
            {
                Image customimage = new Image { Aspect = Aspect.AspectFill, WidthRequest = 128, HeightRequest = 128 };
                customimage.SetBinding(Image.SourceProperty, "Source");

                Content = new StackLayout
                {
                    Padding = new Thickness(4, 2, 4, 2),
                    BackgroundColor = Color.White,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        customimage
                    }
                }; 
            }
        }
    }
}

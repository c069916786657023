/*
 * Edits an existing point (a customer record) and also handles the photos and GPS position added
 * to it. Both save paths follow the same steps. First, the deepest selected category level is
 * copied into record.Category, and the save stops if a deeper level still needs a choice. Then
 * CheckRecordForMandatory is checked, and the record is mapped onto an raNewPoint that is sent
 * through PostUpdatePoint. A result of "OK" or "x100" stores the record locally through
 * SaveNewPoint and navigates to pgCurrAcc. Any other result is logged and shown to the user. The
 * record object is shared page state: the photo handlers append to record.Images, and the GPS
 * handler writes the coordinates and IsLocationChanged.
 */
using mobileNSCoreLib.Model;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Plugin.Geolocator;
using Xamarin.Forms.Xaml;
using System.Linq;
using teltaRia.Core.Utils;
using System.Collections.Generic;
using System.IO;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Plugin.Permissions;
using Plugin.Media.Abstractions;
using Plugin.Media;
using DLToolkit.Forms.Controls;

namespace teltaRia.Pages
{
    public partial class pgNewPoint : ContentPage, INSPage , IVerificationPage
    {

        /// <summary>
        /// Save path that carries the SMS verification codes (_smsCode, _smsCode2). It runs on the
        /// calling thread, not in a background task, and keeps the server reply in
        /// _secondverificationresult.
        /// </summary>
        void SaveUpdateVerificatedButtonClicked()
        {
            // The outer try catches failures during category resolution and the mandatory-field
            // check. It reports them with MSG_ERRWHLSAVE, while the inner try reports post
            // failures without that prefix.
            try
            {
                // The category is reset first, so a record with no category level selected is sent
                // with Category null rather than keeping an earlier value.
                record.Category = null;
                // Levels are tested from deepest to shallowest, so the first non-null level wins.
                // For example, with cat1, cat2 and cat3 set and cat4 and cat5 null, cat3 becomes
                // the category.
                if (cat5 != null)
                    record.Category = new npIDName() { OID = cat5.OID, Name = cat5.Name };
                else if (cat4 != null)
                {
                    // The save is blocked when the chosen level has child categories and a picker
                    // exists for the next level, but no child was picked. For example, cat4 with
                    // two children, pkCategory5 present and cat5 null shows the warning and
                    // nothing is sent.
                    if (pkCategory5 != null && cat4.Children.Count > 0 && cat5 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat4.OID, Name = cat4.Name };
                }
                else if (cat3 != null)
                {
                    if (pkCategory4 != null && cat3.Children.Count > 0 && cat4 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat3.OID, Name = cat3.Name };
                }
                else if (cat2 != null)
                {
                    if (pkCategory3 != null && cat2.Children.Count > 0 && cat3 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat2.OID, Name = cat2.Name };
                }
                else if (cat1 != null)
                {
                    if (pkCategory2 != null && cat1.Children.Count > 0 && cat2 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat1.OID, Name = cat1.Name };
                }

                // Nothing is posted unless the mandatory-field check passes. When it fails, the
                // method returns silently from here, and any message comes from that check.
                if (CheckRecordForMandatory())
                {
                    // The loading dialog is kept in the pbp field, so both the success path and
                    // the catch below can hide and dispose it and then clear it to null.
                    pbp = UserDialogs.Instance.Loading(AppLocalization.LBL_LOADING, null, null, true);
                    pbp.Show();
                    try
                    {
                        // Tax type 2 is sent to the server as 5, and every other value is sent
                        // unchanged.
                        var taxtype = record.TaxType;
                        if (taxtype == 2)
                            taxtype = 5;

                        var regionCode = record.Region?.Code;

                        // When the REGIONASDISTRICTDEPEND parameter is on, only the part after the
                        // first hyphen of the region code is sent. For example, "34-07" becomes
                        // "07", and "A-B-C" becomes "B". A code without a hyphen is sent whole.
                        if (ParamHelper.GetBoolParameterValue("REGIONASDISTRICTDEPEND"))
                        {
                            if (!string.IsNullOrEmpty(regionCode) && regionCode.Contains("-"))
                            {
                                var strArr = regionCode.Split('-');
                                regionCode = strArr[1];
                            }
                        }

                        // A new NOID is generated on every save attempt, so each post carries a
                        // fresh identifier, and the same value stays on the record that is saved
                        // locally afterwards.
                        record.NOID = Guid.NewGuid().ToString();

                        // Field mapping: reference fields are sent as their OIDStr or null,
                        // Category as its OID or null, and DistributorMainCustomer as its OID or
                        // -1. The AddCustom values come from additional fields looked up by code.
                        // The null-conditional chains leave a value null when its field or item is
                        // missing.
                        _secondverificationresult = AppVALVIVIO.restServiceManager.PostUpdatePoint(new raNewPoint()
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
                            Category = record.Category != null ? record.Category.OID : (int?)null,
                            Address1 = record.Address1,
                            Address2 = record.Address2,
                            SMSID = "",
                            SmsCode = _smsCode,
                            SmsCode2 = _smsCode2,
                            NOID = record.NOID,
                            AddCustom3 = record.FindAdditionalFieldByCode("MD-001")?.Item?.Code,
                            AddCustom4 = record.FindAdditionalFieldByCode("MD-002")?.Item?.Code,
                            AddCustom5 = record.FindAdditionalFieldByCode("MD-003")?.StringValue,
                            AddCustom6 = record.Region != null ? regionCode : null,
                            AddCustom7 = record.FindAdditionalFieldByCode("MD-004")?.IntegerValue.ToString(),
                            AddCustom8 = record.FindAdditionalFieldByCode("MD-005")?.StringValue,
                            AddCustom9 = record.FindAdditionalFieldByCode("MD-006")?.Item?.Code,
                            AddCustom10 = record.FindAdditionalFieldByCode("MD-007")?.StringValue,
                            DistributorMainCustomer = record.DistributorMainCustomer != null ? record.DistributorMainCustomer.OID : -1

                        });

                        // The dialog is closed as soon as the server answers, before the result is
                        // checked, so the alerts below are not shown behind it.
                        if (pbp != null)
                        {
                            pbp.Hide();
                            pbp.Dispose();
                            pbp = null;
                        }

                        // Both "OK" and "x100" are treated as success. Any other code goes to the
                        // else branch with the code and the result string.
                        if (_secondverificationresult.ResultCode == "OK" || _secondverificationresult.ResultCode == "x100")
                        {
                            try
                            {
                                // The verification is marked complete before the local save, so it
                                // stays true even if SaveNewPoint throws.
                                _isverificationcomplete = true;
                                // The third argument is true only when the record already has an
                                // OID (not -1) and its type is PotentialCustomer.
                                AppVALVIVIO.odService.SaveNewPoint(record, false, record.OID != -1 && record.Type == enumCurrAccType.PotentialCustomer);

                                // The binding context is cleared only after a successful local
                                // save. If SaveNewPoint throws, the context is kept.
                                BindingContext = null;
                            }
                            catch (Exception ex2)
                            {
                                // A local save failure is logged and shown, but it does not stop
                                // the navigation in the next block, because that block is a
                                // separate try.
                                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + ex2.Message, null, null);
                                // The alert is sent to the main thread so that it runs there no
                                // matter which thread called this method.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    DisplayAlert(AppLocalization.LBL_WARN, ex2.Message, AppLocalization.LBL_CLOSE);
                                });
                            }

                            // Navigation goes through the master page stored under the "AMP"
                            // application property. If that property is missing or of another
                            // type, the as-cast yields null, and the resulting exception is
                            // swallowed by the empty catch.
                            try
                            {
                                (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgCurrAcc());
                            }
                            catch { }
                        }
                        else
                        {
                            // The server's result string is logged, while the user sees the result
                            // code and the string joined by a colon.
                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + _secondverificationresult.ResultString, null, null);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                this.DisplayAlert(AppLocalization.LBL_WARN, _secondverificationresult.ResultCode + ":" + _secondverificationresult.ResultString, AppLocalization.LBL_CLOSE);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The dialog may still be open if PostUpdatePoint itself threw, so it is
                        // closed here too. The null check avoids a second dispose when the success
                        // path already closed it.
                        if (pbp != null)
                        {
                            pbp.Hide();
                            pbp.Dispose();
                            pbp = null;
                        }
                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + ex.Message, null, null);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = ex.Message });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.SavingVerificated => " + ex.Message, null, null);
                this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + " " + ex.Message });
            }
        }

        /// <summary>
        /// Save path without SMS codes. The category check and the mandatory check run on the
        /// calling thread, and the post and local save then run on a background task, so the method
        /// returns before the server answers.
        /// </summary>
        void UpdateButtonClicked()
        {
            try
            {
                // Category resolution works the same way as in the verified save: the deepest
                // non-null level wins, and an unfinished level that has children blocks the save
                // with a warning.
                record.Category = null;
                if (cat5 != null)
                    record.Category = new npIDName() { OID = cat5.OID, Name = cat5.Name };
                else if (cat4 != null)
                {
                    if (pkCategory5 != null && cat4.Children.Count > 0 && cat5 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat4.OID, Name = cat4.Name };
                }
                else if (cat3 != null)
                {
                    if (pkCategory4 != null && cat3.Children.Count > 0 && cat4 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat3.OID, Name = cat3.Name };
                }
                else if (cat2 != null)
                {
                    if (pkCategory3 != null && cat2.Children.Count > 0 && cat3 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat2.OID, Name = cat2.Name };
                }
                else if (cat1 != null)
                {
                    if (pkCategory2 != null && cat1.Children.Count > 0 && cat2 == null)
                    {
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_COMPLETECATEGORY });
                        return;
                    }
                    record.Category = new npIDName() { OID = cat1.OID, Name = cat1.Name };
                }

                if (CheckRecordForMandatory())
                {
                    // The network call runs inside Task.Factory.StartNew, so any UI work from
                    // inside it is sent back through Device.BeginInvokeOnMainThread.
                    Task.Factory.StartNew(() =>
                    {
                        // A local loading dialog is used here, and the using block disposes it
                        // whether the post succeeds or throws. The pbp field is not touched.
                        using (var pbp = UserDialogs.Instance.Loading(null, null, null, true))
                        {
                            try
                            {
                                pbp.Title = AppLocalization.MSG_RECORDINGWAIT;
                                pbp.Show();

                                // The same tax type mapping as the verified save: 2 is sent as 5.
                                var taxtype = record.TaxType;
                                if (taxtype == 2)
                                    taxtype = 5;

                                var regionCode = record.Region?.Code;

                                // The same region rule: with REGIONASDISTRICTDEPEND on, a
                                // hyphenated code is cut to its second segment.
                                if (ParamHelper.GetBoolParameterValue("REGIONASDISTRICTDEPEND"))
                                {
                                    if (!string.IsNullOrEmpty(regionCode) && regionCode.Contains("-"))
                                    {
                                        var strArr = regionCode.Split('-');
                                        regionCode = strArr[1];
                                    }
                                }

                                record.NOID = Guid.NewGuid().ToString();

                                // This mapping differs from the verified save in three ways. A
                                // missing Country is sent as "101" instead of null, and SmsCode
                                // and SmsCode2 are not set.
                                var resPostResult = AppVALVIVIO.restServiceManager.PostUpdatePoint(new raNewPoint()
                                {
                                    OID = record.OID,
                                    Name = record.Name,
                                    AlternativeName = record.AlternativeName,
                                    ContactPerson = record.ContactPerson,
                                    TaxType = taxtype,
                                    TaxNumber = record.TaxNumber,
                                    TaxOffice = record.TaxOffice,
                                    TaxOfficeID = record.TaxOfficeID != null ? record.TaxOfficeID.OIDStr : null,
                                    Country = record.Country != null ? record.Country.OIDStr : "101",
                                    Province = record.Province != null ? record.Province.OIDStr : null,
                                    District = record.District != null ? record.District.OIDStr : null,
                                    DistrictName = record.DistrictName,
                                    MobilePhone = record.MobilePhone,
                                    IdentificationNo = record.IdentificationNo,
                                    EMail = record.EMail,
                                    Category = record.Category != null ? record.Category.OID : (int?)null,
                                    Address1 = record.Address1,
                                    Address2 = record.Address2,
                                    SMSID = "",
                                    NOID = record.NOID,
                                    AddCustom3 = record.FindAdditionalFieldByCode("MD-001")?.Item?.Code,
                                    AddCustom4 = record.FindAdditionalFieldByCode("MD-002")?.Item?.Code,
                                    AddCustom5 = record.FindAdditionalFieldByCode("MD-003")?.StringValue,
                                    AddCustom6 = record.Region != null ? regionCode : null,
                                    AddCustom7 = record.FindAdditionalFieldByCode("MD-004")?.IntegerValue.ToString(),
                                    AddCustom8 = record.FindAdditionalFieldByCode("MD-005")?.StringValue,
                                    AddCustom9 = record.FindAdditionalFieldByCode("MD-006")?.Item?.Code,
                                    AddCustom10 = record.FindAdditionalFieldByCode("MD-007")?.StringValue,
                                    DistributorMainCustomer = record.DistributorMainCustomer != null ? record.DistributorMainCustomer.OID : -1

                                });

                                // Only "OK" and "x100" count as success, and only then is the
                                // record saved locally and the page changed.
                                if (resPostResult.ResultCode == "OK" || resPostResult.ResultCode == "x100")
                                {
                                    try
                                    {
                                        // The third argument of SaveNewPoint is true only for an
                                        // existing record (OID not -1) whose type is
                                        // PotentialCustomer.
                                        AppVALVIVIO.odService.SaveNewPoint(record, false, record.OID != -1 && record.Type == enumCurrAccType.PotentialCustomer);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The log entry and the alert both run on the main thread.
                                        // The alert adds WARN_POINTCREATESAVEERROR to the
                                        // exception text, and navigation still follows in the next
                                        // try.
                                        Device.BeginInvokeOnMainThread(async () =>
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.UpdatePoint, null, "pgCurrAccEdit.PostUpdatePoint => " + ex.Message, null, null);
                                            await DisplayAlert(AppLocalization.LBL_WARN, ex.Message + "\n\n" + AppLocalization.WARN_POINTCREATESAVEERROR, AppLocalization.LBL_CLOSE);
                                        });
                                    }

                                    // Navigation to pgCurrAcc runs even after a failed local save,
                                    // and any failure to navigate is ignored.
                                    try
                                    {
                                        (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgCurrAcc());
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // Server rejections on this path are logged under StageChange
                                    // with the raw code and string, unlike the NewPoint tag used
                                    // by the verified save.
                                    AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.StageChange, null, resPostResult.ResultCode + ":" + resPostResult.ResultString, null, null);
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        await this.DisplayAlert(AppLocalization.LBL_WARN, resPostResult.ResultCode + ":" + resPostResult.ResultString, AppLocalization.LBL_CLOSE);
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the post or the mapping inside the task are
                                // caught here. Without this catch they would stay inside the
                                // unobserved task and the user would see nothing.
                                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.NewPoint, null, "NEW POINT.PostUpdatePoint2 => " + ex.Message, null, null);
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = ex.Message });
                                });
                            }
                        }
                    });
                }


            }
            catch (Exception ex)
            {
                // This catch covers only the synchronous part (category and mandatory checks),
                // because exceptions inside the started task do not reach it.
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.NewPoint, null, "CheckButtonClicked(3) => " + ex.Message, null, null);
                this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + " " + ex.Message });
            }
        }

        /// <summary>
        /// Reads the device position on a background task, with an 8000 ms timeout, and stores it
        /// on the record.
        /// </summary>
        void GPSButtonClicked()
        {
            // The flag is cleared at the start and set back to true only after a position arrives.
            // A failed or timed-out read therefore leaves it false.
            record.IsLocationChanged = false;

            Task.Factory.StartNew(() =>
            {
                using (var loading = UserDialogs.Instance.Loading())
                {
                    loading.Title = AppLocalization.MSG_GETTINGLOCATIONWAIT;
                    loading.Show();

                    // .Result blocks the background thread until the geolocator returns or the
                    // 8000 ms timeout passes. This is why the call sits inside StartNew and not on
                    // the UI thread.
                    var position = CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(8000)).Result;
                    if (position != null)
                    {
                        // The coordinates are written on the background thread. The image
                        // rebinding that reads them through LocationUrl happens afterwards on the
                        // main thread.
                        record.Latitude = position.Latitude;
                        record.Longitude = position.Longitude;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The binding is set again so that imgLoc reads LocationUrl again with
                            // the new coordinates.
                            imgLoc.SetBinding(Image.SourceProperty, "LocationUrl");
                            record.IsLocationChanged = true;
                            this.OnNotify(new NSNotify() { Type = enumNotifyType.OK, Data = AppLocalization.MSG_LOCATIONRECEIVED });
                        });
                    }
                    else
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_LOCATIONNOTRETRIEVED });
                }
            });
        }

        /// <summary>
        /// Shows an action sheet with a camera option and a gallery option, plus an uppercased
        /// cancel button. Each option starts its own async photo handler, and cancel does nothing.
        /// </summary>
        void imageButtonClicked()
        {
            var conf = new ActionSheetConfig();

            conf.SetTitle(null);
            conf.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
            conf.Add(AppLocalization.LBL_CAMERA, () => { TakePictureFromCamera(); });
            conf.Add(AppLocalization.LBL_GALLERY, () => { TakePictureFromGallery(); });

            UserDialogs.Instance.ActionSheet(conf);
        }

        /// <summary>
        /// Async void handler started from the action sheet. Its outer try catches all exceptions,
        /// because an exception from an async void method cannot be observed by the caller.
        /// </summary>
        private async void TakePictureFromCamera()
        {
            try
            {
                // The camera permission is requested or checked first. If it is refused, the user
                // sees WARN_NOPERMISSION and the media plugin is never initialized.
                if (!await PermissionHelper.GetPermission<CameraPermission>())
                {
                    this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.WARN_NOPERMISSION });
                    return;
                }

                // CrossMedia is initialized before IsCameraAvailable and IsTakePhotoSupported are
                // read, and those checks depend on this order.
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_NOCAMERA });
                    return;
                }

                // iOS gets a FullScreen modal picker, and every other platform gets
                // OverFullScreen.
                MediaPickerModalPresentationStyle presentStyle = MediaPickerModalPresentationStyle.OverFullScreen;
                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                {
                    presentStyle = MediaPickerModalPresentationStyle.FullScreen;
                }
                // Each photo gets a unique GUID file name, so shots never overwrite each other.
                // Saving a copy to the album is switched by the P0949 parameter.
                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    ModalPresentationStyle = presentStyle,
                    Directory = "DalberaNorthstar",
                    PhotoSize = PhotoSize.Medium,
                    Name = Guid.NewGuid().ToString() + ".jpg",
                    SaveToAlbum = ParamHelper.GetBoolParameterValue("P0949")
                });

                // A null file means the user closed the camera without a photo, so nothing is
                // added and no loading dialog is shown.
                if (file == null)
                    return;

                UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                // The photo is copied into memory and the media file is disposed right away. From
                // then on, all work uses the in-memory bytes.
                using (MemoryStream stream = new MemoryStream())
                {
                    file.GetStream().CopyTo(stream);
                    file.Dispose();

                    byte[] imageAsBytes;

                    IImageResize imageResizerService = DependencyService.Get<IImageResize>();
                    // A 128x128 thumbnail is made through the platform IImageResize service, for
                    // display only. The full-size bytes are kept separately for upload.
                    imageAsBytes = imageResizerService.ResizeImage(stream.ToArray(), 128, 128);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {

                            // Setting the source to null and then back to record.Images makes the
                            // flow list read the collection again, so the new photo shows.
                            lstPhotos.FlowItemsSource = null;
                            // Photo holds the full image as base64, and Source shows the
                            // thumbnail. The factory returns a new MemoryStream on each call, so
                            // the image can be loaded more than once without reading a stream that
                            // was already used up.
                            record.Images.Add(new NSNewPointPhotoData()
                            {
                                Photo = Convert.ToBase64String(stream.ToArray()),
                                Source = ImageSource.FromStream(() => { return new MemoryStream(imageAsBytes); })
                            });

                            lstPhotos.FlowItemsSource = record.Images;
                        }
                        catch (Exception ex)
                        {
                            this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
                        }
                    });
                }
                // The file reference is cleared and a full garbage collection is forced, to
                // release the photo buffers after a large capture.
                file = null; GC.Collect(GC.MaxGeneration);

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                // The loading dialog is hidden here as well, so a failure during processing does
                // not leave it on screen.
                UserDialogs.Instance.HideLoading();
                this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }

        /// <summary>
        /// Gallery version of the camera handler. It needs the photos permission instead of the
        /// camera permission and does no availability checks beyond IsPickPhotoSupported.
        /// </summary>
        private async void TakePictureFromGallery()
        {
            try
            {
                if (!await PermissionHelper.GetPermission<PhotosPermission>())
                {
                    this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.WARN_NOPERMISSION });
                    return;
                }

                // When picking is not supported, the method ends without any message.
                if (CrossMedia.Current.IsPickPhotoSupported)
                {
                    // A null result means the user cancelled the picker, and the method returns
                    // before any loading dialog is shown.
                    var file = await CrossMedia.Current.PickPhotoAsync();

                    if (file == null)
                        return;

                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                    using (MemoryStream stream = new MemoryStream())
                    {
                        file.GetStream().CopyTo(stream);
                        file.Dispose();

                        byte[] imageAsBytes;

                        IImageResize imageResizerService = DependencyService.Get<IImageResize>();
                        // As with the camera, only the displayed thumbnail is resized to 128x128.
                        // The full picked image is stored as base64.
                        imageAsBytes = imageResizerService.ResizeImage(stream.ToArray(), 128, 128);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {

                                // The source is reset to null and set again so that the list shows
                                // the photo that was just added.
                                lstPhotos.FlowItemsSource = null;
                                record.Images.Add(new NSNewPointPhotoData()
                                {
                                    Photo = Convert.ToBase64String(stream.ToArray()),
                                    Source = ImageSource.FromStream(() => { return new MemoryStream(imageAsBytes); })
                                });

                                lstPhotos.FlowItemsSource = record.Images;
                            }
                            catch (Exception ex)
                            {
                                this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
                            }
                        });
                    }

                    UserDialogs.Instance.HideLoading();
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }


        /// <summary>
        /// Every page notification goes to the application object, cast to NSApplication, which
        /// decides how warnings, errors and confirmations are shown.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }
    }
}

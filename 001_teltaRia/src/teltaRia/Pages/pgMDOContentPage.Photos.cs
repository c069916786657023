/*
 * Handles photo and video capture for the page, and sends camera images to an image-recognition
 * REST service whose matches are written into the page's records. A captured or picked photo goes
 * one of two ways: the list methods append it to the current record's photo list, and the grid
 * methods store it as a per-member picture on the shared active data. Each capture method checks
 * permission and then media support. It copies the media stream into memory and shrinks the image
 * to the screen resolution unless the width is -1. Shared state comes from
 * Application.Current.Properties under "AMDO" and "CURRVIEW", and the processing loader is hidden
 * on both the normal and the exception path. Two nested types support display: a template holder
 * and a 128x128 photo thumbnail cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using DLToolkit.Forms.Controls;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using SlideOverKit;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.UI;
using Xamarin.Forms;
using Acr.UserDialogs;
using teltaRia.Core.Data;
using teltaRia.Core.Utils;
using teltaRia.Pages;
using teltaRia.Resx;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;

namespace teltaRia.Pages
{
    public partial class pgMDOContentPage : MenuContainerPage, INSPage
    {
        /// <summary>
        /// Handles the ML camera page result. It closes the modal, then uploads each captured image
        /// and counts tag matches against recordList. It stops early if capture failed or produced
        /// no images.
        /// </summary>
        private async void MLCameraPage_OnPhotoResult(MLCameraPage.PhotoResultEventArgs result)
        {
            // The modal is popped before Success is checked, so it closes on every result,
            // including failures.
            await Navigation.PopModalAsync();
            if (!result.Success)
                return;

            if (result.ImagePathsAll.Count == 0)
                return;

            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
            try
            {
                // The base address comes from the login parameters; an empty value falls back to a
                // fixed host.
                string restUrl = DependencyService.Get<ILoginParameters>().LoadParameters().RestUrl;

                if (string.IsNullOrEmpty(restUrl))
                    restUrl = "sfa.dalbera.example";
                
                if (restUrl.Contains("@"))
                    restUrl = "https://" + restUrl.Replace("@", "") + "/IMAGE_RECOGNITION_API";
                else
                    restUrl = "http://" + restUrl + "/IMAGE_RECOGNITION_API";
                
                // DisplayFormat holds pipe-separated settings read by index: 0 is the property
                // name written into each record, 1 is the value kind ("int" adds counts, anything
                // else sets true), 2 to 4 are sent to the service as keys and iteration, and 5 is
                // the threshold parsed as double. Fewer than six parts makes indexing throw, which
                // the outer catch reports.
                string[] _prms = gridLayout.Property.DisplayFormat.Split('|');
                // Total matches across all images, used for the final summary notification.
                int totres = 0;
                foreach (string resultImage in result.ImagePathsAll)
                {
                    // A new client is created per image, and the using block disposes it after
                    // each request.
                    using (var client = new HttpClient())
                    {                    
                        client.DefaultRequestHeaders.Add("Accept", "application/json");
                        var url = restUrl + "/api/Main/CalculateImageWithUpload";

                        HttpContent content = new StringContent(JsonConvert.SerializeObject(new ImgRec() {ImageString = Convert.ToBase64String(GetImageAsByteArray(resultImage)), Threshold = Convert.ToDouble(_prms[5]), AzureKey = _prms[2], predictionKey = _prms[3], iteration = _prms[4], MasterKey = new Guid(mdo.MasterKey) }), System.Text.Encoding.UTF8, "application/json");
                        var response = await client.PostAsync(url, content);
                        string es = await response.Content.ReadAsStringAsync();

                        // A non-success status only raises an error notification for this image,
                        // and the loop continues with the next one.
                        if (response.IsSuccessStatusCode)
                        {   
                            Console.WriteLine(es);                 
                            // The response is parsed into Root, and its predictions list is
                            // matched against every record.
                            Root rx = JsonConvert.DeserializeObject<Root>(await response.Content.ReadAsStringAsync());                            
                            int obCount = 0;

                            // For each record, pCount counts predictions whose tagName is a
                            // substring of StaticText6, and obCount adds up across records. For
                            // example, predictions tagged "A", "A" and "B" against a record with
                            // StaticText6 "A;C" give pCount 2.
                            foreach (MDOData _record in recordList)
                            {
                                int pCount = 0;

                                foreach (Prediction p in rx.predictions)
                                {
                                    if (_record.StaticText6.Contains(p.tagName))
                                    {
                                        pCount++;
                                        obCount++;
                                    }
                                }

                                // In "int" mode the count is added to the current value, so a
                                // current value of 3 with pCount 2 stores 5. The current value is
                                // cast to double, so it must come back as a boxed double.
                                if (_prms[1] == "int")
                                {
                                    if (pCount > 0)
                                    {
                                        double _val = (double)npMDO.GetPropertyGridItemValue(_record, null, _prms[0]);
                                        npMDO.SetPropertyValue(mdo, _record, null, _prms[0], pCount + _val);
                                    }
                                }
                                else
                                {
                                    // Otherwise any match sets the property to true. Records with
                                    // no match are left unchanged in both modes.
                                    if (pCount > 0)
                                    {
                                        npMDO.SetPropertyValue(mdo, _record, null, _prms[0], true);
                                    }
                                }
                            }

                            // A prediction that matches several records is counted once per
                            // record.
                            totres += obCount;
                        }
                        else
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = "Servis sonucu alınamadı!" });
                        }
                    }
                }

                // After all images, the number of matches is shown as a success, or a warning when
                // none matched, including when every request failed.
                UserDialogs.Instance.HideLoading();

                if (totres > 0)
                    OnNotify(new NSNotify() { Type = enumNotifyType.Success, Data = totres.ToString() + " sonuç eşleşti." });
                else
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Hiçbir eşleme bulunamadı!" });
            }
            catch (Exception ex)
            {
                // Any exception (parsing, network or missing settings) hides the loader and
                // reports the message; the remaining images are not processed.
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify() {Type = enumNotifyType.Error, Data = ex.Message});
            }
        }

        /// <summary>
        /// A DataTemplate subclass carrying two templates. The constructor ignores its type
        /// argument and sets neither property.
        /// </summary>
        public class MDOListItemDataTemplate : DataTemplate
        {
            public MDOListItemDataTemplate(Type type)
            {
            }

            public DataTemplate ValidTemplate { get; set; }

            public DataTemplate InvalidTemplate { get; set; }
        }

        /// <summary>
        /// Flow list cell for a photo: a 128x128 aspect-filled image inside a padded white stack.
        /// </summary>
        public class PhotoTemplate : FlowViewCell
        {
            public PhotoTemplate()
            {
                Image image = new Image
                {
                    Aspect = Aspect.AspectFill,
                    WidthRequest = 128,
                    HeightRequest = 128
                };

                // Binds to the item's Source, which the capture methods set to a stream-backed
                // ImageSource.
                image.SetBinding(Image.SourceProperty, "Source");
                StackLayout layout = new StackLayout
                {
                    Padding = new Thickness(4, 2, 4, 2),
                    BackgroundColor = Color.White
                };

                layout.VerticalOptions = LayoutOptions.FillAndExpand;
                layout.HorizontalOptions = LayoutOptions.FillAndExpand;
                layout.Children.Add(image);
                Content = layout;
            }
        }

        /// <summary>
        /// Takes a photo with the camera and appends it to the record's photo list. It keeps a
        /// thumbnail for display and a screen-sized Base64 copy as the stored photo.
        /// </summary>
        private async void TakePicktureFromCamera()
        {
            try
            {
                // Permission is checked before anything else; a refusal ends with a notification
                // and no loader is shown.
                if (!await PermissionHelper.GetPermission<CameraPermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });
                    return;
                }

                // Initialize is awaited before IsCameraAvailable and IsTakePhotoSupported are
                // read.
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable ||
                    !CrossMedia.Current.IsTakePhotoSupported)
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.MSG_NOCAMERA
                    });
                    return;
                }

                // iOS uses full-screen presentation, and other platforms use over-full-screen.
                MediaPickerModalPresentationStyle presentation = MediaPickerModalPresentationStyle.OverFullScreen;
                if (Device.RuntimePlatform == "iOS")
                    presentation = MediaPickerModalPresentationStyle.FullScreen;

                // The "P0949" flag decides both whether the photo is saved to the album and,
                // below, whether the album copy is deleted afterwards. A null file means the
                // capture was cancelled, and the method returns before the loader is shown.
                MediaFile file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = "DalberaNorthstar",
                    PhotoSize = PhotoSize.Medium,
                    CompressionQuality = 50,
                    Name = Guid.NewGuid().ToString() + ".jpg",
                    SaveToAlbum = ParamHelper.GetBoolParameterValue("P0949"),
                    ModalPresentationStyle = presentation
                });

                if (file == null)
                    return;

                UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                // The whole image is copied into memory before the file is disposed, because both
                // the thumbnail and the optimized copy are built from these bytes.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    file.GetStream().CopyTo(memoryStream);
                    // When the flag is false, the file at AlbumPath is deleted and only the
                    // in-memory bytes remain.
                    if (!ParamHelper.GetBoolParameterValue("P0949"))
                        DependencyService.Get<IFileSystem>().DeleteFile(file.AlbumPath);
                    file.Dispose();

                    IImageResize resizer = DependencyService.Get<IImageResize>();
                    // Makes 128x128 thumbnail bytes for the list cell, matching the PhotoTemplate
                    // size.
                    byte[] imageAsBytes = resizer.ResizeImage(memoryStream.ToArray(), 128f, 128f);
                    ScreenRes screenRes = ParamHelper.GetScreenResolution();

                    byte[] optimizedimage = null;
                    // A width of -1 keeps the original bytes; otherwise the image is optimized to
                    // the screen width and height.
                    if (screenRes.Width == -1)
                        optimizedimage = memoryStream.ToArray();
                    else
                        optimizedimage = resizer.OptimizeImage(memoryStream.ToArray(), screenRes.Width, screenRes.Height);

                    // The list update runs on the main thread. The loader below is hidden without
                    // waiting for this block to run.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            // The items source is cleared and then reassigned so the flow list
                            // rebuilds and shows the added photo.
                            lstPhotos.FlowItemsSource = null;
                            // Photo holds the optimized Base64 string. Source opens a new stream
                            // over the thumbnail bytes each time the image loads.
                            record.PhotoList.Add(new MDODataPhoto()
                            {
                                Photo = Convert.ToBase64String(optimizedimage),
                                Source = ImageSource.FromStream(() => new MemoryStream(imageAsBytes)),
                            });
                            lstPhotos.FlowItemsSource = record.PhotoList;

                            // When only one picture is allowed, the add button is disabled after
                            // the first photo.
                            if (!layoutPicture.Property.AllowMultiplePicture)
                                normalFab.IsEnabled = false;
                        }
                        catch (Exception ex)
                        {
                            OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
                        }
                    });
                }

                // Clears the reference and forces a full collection to release the image buffers.
                file = null;
                GC.Collect(GC.MaxGeneration);

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }

        /// <summary>
        /// Gallery version of the camera capture, with the same thumbnail, optimization and list
        /// update. It does not call Initialize and does not delete any file.
        /// </summary>
        private async void TakePictureFromGallery()
        {
            try
            {
                if (!await PermissionHelper.GetPermission<PhotosPermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });

                    return;
                }

                // When picking is not supported, the method ends with no notification.
                if (CrossMedia.Current.IsPickPhotoSupported)
                {
                    MediaFile file = await CrossMedia.Current.PickPhotoAsync();
                    if (file == null)
                        return;

                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        file.GetStream().CopyTo(memoryStream);
                        // The picked file is only disposed; nothing is deleted from the gallery.
                        file.Dispose();

                        IImageResize resizer = DependencyService.Get<IImageResize>();
                        byte[] imageAsBytes = resizer.ResizeImage(memoryStream.ToArray(), 128f, 128f);
                        ScreenRes screenRes = ParamHelper.GetScreenResolution();

                        byte[] optimizedimage = null;
                        if (screenRes.Width == -1)
                            optimizedimage = memoryStream.ToArray();
                        else
                            optimizedimage = resizer.OptimizeImage(memoryStream.ToArray(), screenRes.Width, screenRes.Height);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                lstPhotos.FlowItemsSource = null;
                                record.PhotoList.Add(new MDODataPhoto()
                                {
                                    Photo = Convert.ToBase64String(optimizedimage),
                                    Source = ImageSource.FromStream(() => new MemoryStream(imageAsBytes))
                                });
                                lstPhotos.FlowItemsSource = record.PhotoList;

                                if (!layoutPicture.Property.AllowMultiplePicture)
                                    normalFab.IsEnabled = false;
                            }
                            catch (Exception ex)
                            {
                                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
                            }
                        });
                    }

                    UserDialogs.Instance.HideLoading();
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }

        /// <summary>
        /// Per-member camera capture for a grid row. If the member already has a picture, that
        /// picture is shown instead. Otherwise a new photo is taken and stored on the shared active
        /// data under memberID.
        /// </summary>
        private async void TakePicktureFromCameraGrid(string memberID)
        {
            // _err records the last step reached and is prefixed to the error message. For
            // example, "5:" means the failure came while copying, deleting or disposing the file.
            string _err = "0";
            try
            {
                try
                {
                    // Open popups are closed first, and any failure while closing them is ignored.
                    await Navigation.PopAllPopupAsync(true);
                }
                catch
                {
                }

                // With no MDOCurrent under "AMDO", the existing-picture check is skipped. A
                // missing key makes the indexer throw, which is reported with step "0".
                MDOCurrent _current = Application.Current.Properties["AMDO"] as MDOCurrent;
                if (_current != null)
                {
                    MDODataPhoto _foto = _current.CurrentData.GetMemberPicture(memberID);
                    if (_foto != null)
                    {
                        // The existing picture opens in an image page pushed on the navigation of
                        // the page stored under "CURRVIEW", with the data and memberID passed
                        // along.
                        await (Application.Current.Properties["CURRVIEW"] as pgMDOContentPage).Navigation.PushAsync(new Popups.ppImage(_foto.Photo, _current.CurrentData, memberID), true);
                        return;
                    }
                }

                _err = "1";
                if (!await PermissionHelper.GetPermission<CameraPermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });
                    return;
                }
                
                await CrossMedia.Current.Initialize();
                _err = "2";
                if (!CrossMedia.Current.IsCameraAvailable ||
                    !CrossMedia.Current.IsTakePhotoSupported)
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.MSG_NOCAMERA
                    });
                    return;
                }

                _err = "3";
                MediaPickerModalPresentationStyle presentation = MediaPickerModalPresentationStyle.OverFullScreen;
                if (Device.RuntimePlatform == "iOS")
                    presentation = MediaPickerModalPresentationStyle.FullScreen;

                // Unlike the list capture, no CompressionQuality is set here.
                MediaFile file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = "DalberaNorthstar",
                    PhotoSize = PhotoSize.Medium,
                    Name = Guid.NewGuid().ToString() + ".jpg",
                    SaveToAlbum = ParamHelper.GetBoolParameterValue("P0949"),
                    ModalPresentationStyle = presentation
                });
                
                _err = "4";

                if (file == null)
                    return;

                UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    _err = "5";
                    file.GetStream().CopyTo(memoryStream);
                    if (!ParamHelper.GetBoolParameterValue("P0949"))
                        DependencyService.Get<IFileSystem>().DeleteFile(file.AlbumPath);
                    file.Dispose();

                    // Properties is read again here, and "AMDO" must hold an MDOCurrent at this
                    // point for the store below to succeed.
                    MDOCurrent _current2 = Application.Current.Properties["AMDO"] as MDOCurrent;
                    IImageResize resizer = DependencyService.Get<IImageResize>();
                    ScreenRes screenRes = ParamHelper.GetScreenResolution();
                    byte[] optimizedimage = null;
                    if (screenRes.Width == -1)
                        optimizedimage = memoryStream.ToArray();
                    else
                        optimizedimage = resizer.OptimizeImage(memoryStream.ToArray(), screenRes.Width, screenRes.Height);

                    _err = "6";
                    // Only the optimized Base64 image is stored; grid pictures get no thumbnail.
                    _current2.CurrentData.SetMemberPicture(new MDODataPhoto()
                    {
                        MemberID = memberID,
                        Photo = Convert.ToBase64String(optimizedimage),
                    });
                }

                file = null;

                _err = "7";
                GC.Collect(GC.MaxGeneration);

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = _err + ":" + AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }

        /// <summary>
        /// Gallery version of the grid capture, with the same existing-picture check and storage.
        /// It does not close popups or track step codes.
        /// </summary>
        private async void TakePictureFromGalleryGrid(string memberID)
        {
            try
            {
                MDOCurrent _current = Application.Current.Properties["AMDO"] as MDOCurrent;
                if (_current != null)
                {
                    MDODataPhoto _foto = _current.CurrentData.GetMemberPicture(memberID);
                    if (_foto != null)
                    {
                        await (Application.Current.Properties["CURRVIEW"] as pgMDOContentPage).Navigation.PushAsync(new Popups.ppImage(_foto.Photo, _current.CurrentData, memberID), true);
                        return;
                    }
                }

                if (!await PermissionHelper.GetPermission<PhotosPermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });
                    return;
                }
                
                // When picking is not supported, the method ends with no notification and no
                // loader.
                if (CrossMedia.Current.IsPickPhotoSupported)
                {
                    MediaFile file = await CrossMedia.Current.PickPhotoAsync();
                    if (file == null)
                        return;

                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        file.GetStream().CopyTo(memoryStream);
                        file.Dispose();

                        MDOCurrent _current2 = Application.Current.Properties["AMDO"] as MDOCurrent;
                        IImageResize resizer = DependencyService.Get<IImageResize>();
                        ScreenRes screenRes = ParamHelper.GetScreenResolution();
                        byte[] optimizedimage = null;
                        if (screenRes.Width == -1)
                            optimizedimage = memoryStream.ToArray();
                        else
                            optimizedimage = resizer.OptimizeImage(memoryStream.ToArray(), screenRes.Width, screenRes.Height);

                        _current2.CurrentData.SetMemberPicture(new MDODataPhoto()
                        {
                            MemberID = memberID,
                            Photo = Convert.ToBase64String(optimizedimage),
                        });
                    }

                    UserDialogs.Instance.HideLoading();
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }

        /// <summary>
        /// Records a video with the camera, using the same permission, presentation and "P0949"
        /// album handling as the photo capture. The video stream is copied into a memory stream
        /// that is disposed at the end of the using block.
        /// </summary>
        private async void TakeMLVideoFromCamera()
        {
            try
            {
                if (!await PermissionHelper.GetPermission<CameraPermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });
                    return;
                }

                await CrossMedia.Current.Initialize();

                // Checks video support here, not photo support.
                if (!CrossMedia.Current.IsCameraAvailable ||
                    !CrossMedia.Current.IsTakeVideoSupported)
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.MSG_NOCAMERA
                    });
                    return;
                }

                MediaPickerModalPresentationStyle presentation = MediaPickerModalPresentationStyle.OverFullScreen;
                if (Device.RuntimePlatform == "iOS")
                    presentation = MediaPickerModalPresentationStyle.FullScreen;

                MediaFile file = await CrossMedia.Current.TakeVideoAsync(new StoreVideoOptions()
                {
                    Directory = "DalberaNorthstar",
                    PhotoSize = PhotoSize.Medium,
                    CompressionQuality = 50,
                    Name = Guid.NewGuid().ToString() + ".mp4",
                    SaveToAlbum = ParamHelper.GetBoolParameterValue("P0949"),
                    ModalPresentationStyle = presentation
                });

                if (file == null)
                    return;

                UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    file.GetStream().CopyTo(memoryStream);
                    if (!ParamHelper.GetBoolParameterValue("P0949"))
                        DependencyService.Get<IFileSystem>().DeleteFile(file.AlbumPath);
                    file.Dispose();
                }

                file = null;
                GC.Collect(GC.MaxGeneration);

                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }
    }
}

/*
 * Builds a settings screen showing the logged-in user's avatar, name, contact details, a
 * remember-me switch and a group of serial-number fields, all seeded in ConstructUI from the "USR"
 * application property, the local params from odService and the stored login parameters. The
 * avatar button offers camera or gallery. Either path checks permission and reads the chosen
 * image. It then shrinks the image to 64 by 64 and, on the main thread, pushes it as base64 to the
 * REST service, stores it locally and refreshes the circle image. The save button pushes email and
 * phone only when they differ from the loaded user and the service is reachable, then writes the
 * serial fields into the same localParam object and the remember flag into prms and persists both.
 * _usr, localParam, prms and the entry fields are set only in ConstructUI, so it must run before
 * any handler fires.
 */
using Acr.UserDialogs;
using ImageCircle.Forms.Plugin.Abstractions;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgSettings : NSPage
    {

        /// <summary>
        /// Entries are kept as fields so ButtonClicked can read their edited text; each one is
        /// seeded in ConstructUI from either _usr or localParam.
        /// </summary>
        Entry edtEMail;
        Entry edtPhone;
        Entry edtInvSerial;
        Entry edtWaybSerial;
        Entry edtReturnSerial;
        Entry edtDispatchNos;
        Entry edtEInvSerial;
        /// <summary>
        /// Mirrors prms.RememberMe; toggling it changes nothing until the save button copies
        /// IsToggled back into prms.
        /// </summary>
        Switch swRemember;

        /// <summary>
        /// Loaded once in ConstructUI and mutated in place by ButtonClicked, then handed back to
        /// SaveLocalParams, so any values on it that this page does not edit are written back
        /// unchanged.
        /// </summary>
        NSLocalParam localParam;
        /// <summary>
        /// Same pattern as localParam: only RememberMe is changed here before the whole object goes
        /// back to SaveParameters.
        /// </summary>
        LoginParams prms;

        /// <summary>
        /// Used for display, for the OID sent with avatar and contact pushes, and as the baseline
        /// ButtonClicked compares the email and phone entries against.
        /// </summary>
        NSUser _usr = null;
        /// <summary>
        /// Held as a field so the upload handlers can replace its Source after a new avatar is
        /// saved.
        /// </summary>
        CircleImage imgAvatar;
        public override void ConstructUI()
        {
            Title = AppLocalization.BTN_SETTINGS;

            // Precondition: the "USR" property must hold an NSUser, because the entries and the
            // name label below read its members directly.
            _usr = Application.Current.Properties["USR"] as NSUser;
            localParam = AppVALVIVIO.odService.GetLocalParam();
            prms = DependencyService.Get<ILoginParameters>().LoadParameters();

            // Starts with the bundled placeholder image; the block below replaces it when a stored
            // avatar exists.
            imgAvatar = new CircleImage
            {
                BorderColor = Color.White,
                HorizontalOptions = LayoutOptions.Start,
                FillColor = Color.Transparent,
                BorderThickness = 1,
                HeightRequest = 72,
                WidthRequest = 72,
                Source = ImageSource.FromFile("uperson.png")
            };

            // Returns the base64 string the upload handlers wrote with SaveAvatar; when it is null
            // the placeholder stays.
            string _myAvatar = DependencyService.Get<ILoginParameters>().LoadAvatar();
            if (_myAvatar != null)
            {
                // FromStream takes a factory, so a fresh MemoryStream over the decoded bytes is
                // built each time the image loads rather than one stream being consumed once.
                imgAvatar.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(_myAvatar)));
            }


            edtEMail = new Entry
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal),
                Text = _usr.EMail,
                Keyboard = Keyboard.Email
            };

            edtPhone = new Entry
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal),
                Keyboard = Keyboard.Telephone,
                Text = _usr.Phone
            };

            edtInvSerial = new Entry
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal),
                Text = localParam.InvSerial
            };

            edtWaybSerial = new Entry
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal),
                Text = localParam.WaybSerial
            };

            edtReturnSerial = new Entry
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal),
                Text = localParam.Param2
            };

            edtDispatchNos = new Entry
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal),
                Text = localParam.DispatchNos
            };

            // Initial state comes from the saved login parameters, not from localParam.
            swRemember = new Switch()
            {
                IsToggled = prms.RememberMe
            };

            edtEInvSerial = new Entry
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal),
                Text = localParam.Param1
            };

            // Outer scroll view so the stacked cards stay reachable on small screens.
            ScrollView scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey
            };

            // Cards in order: profile, contact, parameters, then the save button row. The
            // parameters card is hidden only when both PRM_AUTSALESWYBILL and PRM_AUTSALESINV
            // equal "01". For example, "01" and "00" still show it, because the two checks are
            // ORed. The visibility is evaluated once, at construction.
            StackLayout espCapsule = new StackLayout
            {
                Margin = new Thickness(8, 10, 8, 10),
                Children =
                {
                    new Frame
                    {
                        // Card styling comes from shared Colors and Styles values, so it matches
                        // other pages built the same way.
                        BorderColor=Colors.OutLineColor,
                        HasShadow=Styles.HasCardGroupShadow,
                        Content=new StackLayout
                        {
                           Padding=new Thickness(8,8,8,8),
                           Orientation=StackOrientation.Vertical,
                           BackgroundColor=Color.White,
                           Children=
                           {
                              new StackLayout
                              {
                                   // Horizontal row: avatar on the left, then the full name label
                                   // and the update-avatar button, which opens ImageUploadClicked.
                                   Orientation=StackOrientation.Horizontal,
                                   BackgroundColor=Color.White,
                                   Children=
                                   {
                                       imgAvatar,
                                       new StackLayout
                                       {
                                           Orientation=StackOrientation.Horizontal,
                                           BackgroundColor=Color.White,
                                           Children=
                                           {
                                               new Label
                                               {
                                                    // Static text taken from _usr at construction; it is
                                                    // not refreshed if the user object changes later.
                                                    FontSize=FontSizeHelper.GetFontSize(NSFontSize.Normal),
                                                    BackgroundColor=Color.Transparent,
                                                    FontAttributes=FontAttributes.Bold,
                                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                                    TextColor=Color.DarkGray,
                                                    Text=_usr.FullName
                                               },
                                               new Button
                                               {
                                                    Style = Styles.ButtonStyleThemeGray,
                                                    Text=AppLocalization.BTN_UPDATEAVATAR,
                                                    FontSize=FontSizeHelper.GetFontSize(NSFontSize.Small),
                                                    Command=new Command(()=> { ImageUploadClicked(); })
                                               }
                                           }
                                       }
                                   }
                              }
                           }
                        }
                        
                     },
                     new Frame
                     {
                         BorderColor=Colors.OutLineColor,
                         HasShadow=Styles.HasCardGroupShadow,
                         Content=new StackLayout
                         {
                             Padding=new Thickness(8,8,8,8),
                             Orientation=StackOrientation.Vertical,
                             BackgroundColor=Color.White,
                             Children=
                             {
                                 new StackLayout
                                 {
                                     // Each row pairs a grey caption with its editable control; no
                                     // row saves on its own, everything is committed by the save
                                     // button.
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label { Text=AppLocalization.LBL_EMAIL, TextColor=Colors.MediumGrey, },
                                         edtEMail
                                     }
                                 },
                                 new StackLayout
                                 {
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label { Text=AppLocalization.LBL_MOBILEPHONE, TextColor=Colors.MediumGrey, },
                                         edtPhone
                                     }
                                 },
                                 new StackLayout
                                 {
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label { Text=AppLocalization.LBL_REMEMBERME, TextColor=Colors.MediumGrey, },
                                         swRemember
                                     }
                                },
                             }
                         }
                     },
                     new Frame
                     {
                         BorderColor=Colors.OutLineColor,
                         HasShadow=Styles.HasCardGroupShadow,
                         IsVisible = ((ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01") || (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01") ),
                         Content=new StackLayout
                         {
                             Padding=new Thickness(8,8,8,8),
                             Orientation=StackOrientation.Vertical,
                             BackgroundColor=Color.White,
                             Children=
                             {
                                 new Label { Text=AppLocalization.LBL_PARAMETERS.ToUpper(), TextColor=Colors.MediumGrey, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Small)},
                                 new StackLayout
                                 {
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label { Text=AppLocalization.LBL_INV_SERIAL, TextColor=Colors.MediumGrey, },
                                         edtInvSerial
                                     }
                                 },
                                 new StackLayout
                                 {
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label {Text=AppLocalization.LBL_WAYB_SERIAL, TextColor=Colors.MediumGrey, },
                                         edtWaybSerial
                                     }
                                 },
                                 new StackLayout
                                 {
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label { Text="İade Seri", TextColor=Colors.MediumGrey,  },
                                         edtReturnSerial
                                     }
                                 },
                                 new StackLayout
                                 {
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label { Text=AppLocalization.LBL_EINV_SERIAL, TextColor=Colors.MediumGrey, },
                                         edtEInvSerial
                                     }
                                 },
                                 new StackLayout
                                 {
                                     Orientation=StackOrientation.Horizontal,
                                     Children=
                                     {
                                         new Label { Text=AppLocalization.LBL_DISPATCHNO, TextColor=Colors.MediumGrey,  },
                                         edtDispatchNos
                                     }
                                 },
                             }
                         }
                     },
                     new StackLayout
                    {
                         BackgroundColor = Color.Transparent,
                         Padding = new Thickness(8, 8, 8, 8),
                         Children =
                         {
                            new Button
                            {
                                // Runs ButtonClicked, which persists every field on the page at
                                // once.
                                Text =  AppLocalization.BTN_SAVE.ToUpper(),
                                Style = Styles.ButtonStyleThemeGreen,
                                Command = new Command(()=> { ButtonClicked(); })
                            }
                         }
                    }
                }
            };
            // The content tree is assigned before base.ConstructUI runs, so the base page sees the
            // finished layout.
            scroll.Content = espCapsule;
            Content = scroll;
            base.ConstructUI();
        }

        /// <summary>
        /// Shows an action sheet with a cancel entry and two choices, each starting one of the
        /// async image handlers below.
        /// </summary>
        private void ImageUploadClicked()
        {
            var action = new ActionSheetConfig();
            // A null title leaves the sheet showing only the options.
            action.SetTitle(null);
            action.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null, null);
            action.Add(AppLocalization.LBL_CAMERA, () => { TakePicktureFromCamera(); }, null);
            action.Add(AppLocalization.LBL_GALLERY, () => { TakePictureFromGallery(); }, null);
            UserDialogs.Instance.ActionSheet(action);
        }

        /// <summary>
        /// async void, so nothing awaits it; every failure is caught here and reported through
        /// OnNotify instead of escaping to the caller.
        /// </summary>
        private async void TakePicktureFromCamera()
        {
            try
            {
                // Asks for camera permission first; on refusal a warning is shown and nothing else
                // happens.
                if (!await PermissionHelper.GetPermission<CameraPermission>())
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = AppLocalization.WARN_NOPERMISSION });
                    return;
                }

                // The media plugin is initialized before its IsCameraAvailable and
                // IsTakePhotoSupported flags are read.
                await CrossMedia.Current.Initialize();
                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = AppLocalization.MSG_NOCAMERA });
                    return;
                }

                // A new GUID per photo gives each capture a unique file name; Medium size reduces
                // the capture before the 64 by 64 resize below.
                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = "DalberaNorthstar",
                    PhotoSize = PhotoSize.Medium,
                    Name = Guid.NewGuid().ToString() + ".jpg",
                });

                // A null file means no photo came back, so the method exits before the loading
                // dialog is shown.
                if (file == null)
                    return;
                else
                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                // The photo bytes are copied into memory first so the media file can be disposed
                // right away while the bytes stay usable.
                using (var memory = new MemoryStream())
                {
                    file.GetStream().CopyTo(memory);
                    file.Dispose();

                    // When the service is unreachable, the avatar is neither pushed nor saved
                    // locally, and the old image stays on screen.
                    if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                    {
                        var _imageResizeService = DependencyService.Get<IImageResize>();
                        // Shrinks the image to 64 by 64; those bytes are what get base64-encoded,
                        // pushed and stored.
                        var imageAsBytes = _imageResizeService.ResizeImage(memory.ToArray(), 64, 64);
                        // imgAvatar and the notifications are touched on the main thread, which is
                        // why this block is marshalled there.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                string _avatarBase64 = Convert.ToBase64String(imageAsBytes);
                                // Pushed before the local save, so if PushUserAvatar throws,
                                // SaveAvatar and the image swap are skipped and the catch below
                                // reports the message.
                                AppVALVIVIO.restServiceManager.PushUserAvatar(new raUserAvatar
                                {
                                    OID = _usr.OId.ToString(),
                                    Avatar = _avatarBase64
                                });

                                // Stores the same base64 string that ConstructUI later reads back
                                // through LoadAvatar.
                                DependencyService.Get<ILoginParameters>().SaveAvatar(_avatarBase64);
                                imgAvatar.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(_avatarBase64)));
                                OnNotify(new NSNotify { Type = enumNotifyType.INFO, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                            }
                            catch (Exception ex)
                            {
                                // Errors inside the main-thread block are caught here, because the
                                // outer catch does not cover code queued by
                                // BeginInvokeOnMainThread.
                                OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
                            }
                        });
                    }
                    else
                    {
                        OnNotify(new NSNotify
                        {
                            Type = enumNotifyType.TOAST,
                            Data = AppLocalization.MSG_SERVICENOTALIVE
                        });
                    }
                }

                // Clears the reference and forces a full collection after handling the image
                // bytes, then closes the loading dialog.
                file = null;
                GC.Collect(GC.MaxGeneration);
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                // Closes any loading dialog before showing the error, so the dialog does not stay
                // open after a failure.
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }

        /// <summary>
        /// Same flow as the camera path, but it asks for photo permission and does not call
        /// Initialize.
        /// </summary>
        private async void TakePictureFromGallery()
        {
            try
            {
                if (!await PermissionHelper.GetPermission<PhotosPermission>())
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = AppLocalization.WARN_NOPERMISSION });
                    return;
                }

                // When picking is unsupported, the method ends with no message.
                if (CrossMedia.Current.IsPickPhotoSupported)
                {
                    var file = await CrossMedia.Current.PickPhotoAsync();

                    // A null file means nothing was picked; return before the loading dialog is
                    // shown.
                    if (file == null)
                        return;
                    else
                        UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                    using (var memory = new MemoryStream())
                    {
                        // Bytes are copied out before the file is disposed, as in the camera path.
                        file.GetStream().CopyTo(memory);
                        file.Dispose();
                        // Same service check as the camera path; with no service the avatar is
                        // left untouched.
                        if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                        {
                            var _imageResizeService = DependencyService.Get<IImageResize>();
                            var imageAsBytes = _imageResizeService.ResizeImage(memory.ToArray(), 64, 64);
                            // Push, local save and image swap run on the main thread, with their
                            // own catch.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                try
                                {
                                    string _avatarBase64 = Convert.ToBase64String(imageAsBytes);
                                    AppVALVIVIO.restServiceManager.PushUserAvatar(new raUserAvatar
                                    {
                                        OID = _usr.OId.ToString(),
                                        Avatar = _avatarBase64
                                    });

                                    DependencyService.Get<ILoginParameters>().SaveAvatar(_avatarBase64);
                                    imgAvatar.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(_avatarBase64)));
                                    OnNotify(new NSNotify { Type = enumNotifyType.INFO, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                }
                                catch (Exception ex)
                                {
                                    OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
                                }
                            });
                        }
                        else
                        {
                            OnNotify(new NSNotify
                            {
                                Type = enumNotifyType.TOAST,
                                Data = AppLocalization.MSG_SERVICENOTALIVE
                            });
                        }
                    }
                    // Reached on both the available and unavailable branches, closing the dialog
                    // opened above.
                    UserDialogs.Instance.HideLoading();
                }
            }
            catch (Exception ex)
            {
                // Hides the dialog before reporting, covering failures in permission, picking or
                // copying.
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
            }
        }

        /// <summary>
        /// Saves contact details remotely when changed, then persists the local serials and the
        /// remember flag; the loading dialog spans the whole save.
        /// </summary>
        private async void ButtonClicked()
        {
            // Waits 100 ms before showing the loading dialog; ConfigureAwait(false) means the code
            // after it is not bound to resume on the captured context.
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

            try
            {
                // string.Equals is an ordinal, null-aware comparison, so null against "" counts as
                // a change. If neither field was edited, no push happens and only the local values
                // below are saved. _usr is not updated afterwards, so later saves still compare
                // against the values loaded at construction.
                if ((!string.Equals(_usr.EMail, edtEMail.Text)) || (!string.Equals(_usr.Phone, edtPhone.Text)))
                {
                    // When the service is down, a toast is shown but execution continues, so local
                    // params are still saved.
                    if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                    {
                        AppVALVIVIO.restServiceManager.PushUserMobilInfo(new raUserMobilInfo
                        {
                            OID = _usr.OId.ToString(),
                            EMail = edtEMail.Text,
                            MobilePhone = edtPhone.Text
                        });
                    }
                    else
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.TOAST, Data = AppLocalization.MSG_SERVICENOTALIVE });
                    }
                }

                // Entries are copied into the shared localParam object before it is persisted; the
                // field-to-slot mapping matches ConstructUI, including Param1 and Param2.
                localParam.InvSerial = edtInvSerial.Text;
                localParam.WaybSerial = edtWaybSerial.Text;
                localParam.DispatchNos = edtDispatchNos.Text;
                prms.RememberMe = swRemember.IsToggled;
                localParam.Param1 = edtEInvSerial.Text;
                localParam.Param2 = edtReturnSerial.Text;

                // Local params and login parameters are saved separately; if the first call
                // throws, the second is skipped and the catch reports the error.
                AppVALVIVIO.odService.SaveLocalParams(localParam);
                DependencyService.Get<ILoginParameters>().SaveParameters(prms);

                // Reports success even when the contact push was skipped because the service was
                // unreachable.
                OnNotify(new NSNotify { Type = enumNotifyType.INFO, Data = AppLocalization.MSG_SAVINGCOMPLETE });
            }
            catch (Exception ex)
            {
                // Uses a dash separator, unlike the image handlers, which join the label and
                // message with a space.
                OnNotify(new NSNotify { Type = enumNotifyType.WARNING, Data = $"{AppLocalization.LBL_ERRWHLPOP} - {ex.Message}" });
            }

            // Placed after the try/catch so the loading dialog closes on both success and a caught
            // failure.
            UserDialogs.Instance.HideLoading();
        }
    }
}

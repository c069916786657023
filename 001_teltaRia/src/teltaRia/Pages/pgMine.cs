/*
 * Builds the user's main page from a cover image with a company-name badge, a round company avatar
 * and a dashboard, all placed in an absolute layout, plus toolbar items for changing company and
 * for receiving or sending data. ConstructUI creates the controls once. It reads shared
 * application properties ("ACMP" as the current company, "USR" as the user) and parameter values
 * to decide which images and menu items appear. OnAppearing calls RefreshView on every display;
 * RefreshView fills the company name, refreshes the dashboard and adds or removes the
 * download-update item according to the "UPDREQ" property.
 */
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgMine : NSPage

    {
        const string imgCover = "cover.jpg";
        const string imgUPerson = "uperson.png";

        /// <summary>
        /// Company-name label inside the pink badge; ConstructUI leaves it empty and RefreshView
        /// fills it.
        /// </summary>
        Label lbluname;

        /// <summary>
        /// Created in ConstructUI; RefreshView calls PrepareDash on it only while a company is set.
        /// </summary>
        cwMainDashboards maindash;

        /// <summary>
        /// Created on the first RefreshView that sees "UPDREQ" as "Y" and reused afterwards, so the
        /// same instance can later be removed from the toolbar.
        /// </summary>
        ToolbarItem tbUpdate;

        public override void ConstructUI()
        {
            Title = Resx.AppLocalization.CAP_MYPAGE;
            Icon = null;

            lbluname = new Label()
            {
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            // The left margin of 110 places the badge just right of the 102-wide avatar circle,
            // and End alignment keeps it at the bottom of the cover grid.
            Frame f = new Frame()
            {
                CornerRadius = 6,
                Padding = new Thickness(6, 6, 6, 6),
                BackgroundColor = Color.FromHex("#C51162"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(110, 0, 0, 5),

                Content = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    Children = { lbluname },

                }
            };

            Image img = new Image()
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Aspect = Aspect.AspectFill
            };

            // With a company set, a non-empty P0699 value becomes the source through the implicit
            // string-to-ImageSource conversion; an empty value or no company falls back to the
            // bundled cover file.
            if (Application.Current.Properties["ACMP"] != null)
            {
                string _trsFileName = ParamHelper.GetStringParameterValue("P0699");
                if (!string.IsNullOrEmpty(_trsFileName))
                {
                    img.Source = _trsFileName;
                }
                else
                {
                    img.Source = Xamarin.Forms.ImageSource.FromFile(imgCover);
                }
            }
            else
            {
                img.Source = Xamarin.Forms.ImageSource.FromFile(imgCover);
            }

            // The 142-high cover grid sits above a 140-high white area whose only child is a
            // 1-unit gray divider.
            StackLayout boxtop = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new Grid()
                    {
                        BackgroundColor = Color.Transparent,
                        Padding = new Thickness(0,0,0,0),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        HeightRequest = 142,
                        Children  = { img,f },
                    },
                    new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        BackgroundColor = Color.White,
                        HeightRequest = 140,
                        Orientation = StackOrientation.Vertical,
                        Children  =
                        {
                            new BoxView()
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                HeightRequest = 1,
                                BackgroundColor = Colors.LightGray
                            }
                        }
                    },
                }
            };

            ImageCircle.Forms.Plugin.Abstractions.CircleImage ci = new ImageCircle.Forms.Plugin.Abstractions.CircleImage()
            {
                BorderColor = Color.White,
                FillColor = Color.Transparent,
                BorderThickness = 3,
                HeightRequest = 102,
                WidthRequest = 102,
                Source = Xamarin.Forms.ImageSource.FromFile(imgUPerson),
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Center
            };

            // Lookup order: the avatar saved locally for the company OID comes first; if none is
            // saved, it is fetched from the REST service by the user's OId, saved under the
            // company OID and shown. If both give nothing, the circle keeps the default person
            // image.
            if (Application.Current.Properties["ACMP"] != null)
            {
                int cid = (Application.Current.Properties["ACMP"] as NSCompany).OID;
                string _trsAvatar = DependencyService.Get<ILoginParameters>().LoadCompanyAvatar(cid);
                if (_trsAvatar != null)
                {
                    // The factory decodes the Base64 text into a new stream each time the image
                    // source is loaded.
                    ci.Source = ImageSource.FromStream(() =>
                    {
                        return new MemoryStream(System.Convert.FromBase64String(_trsAvatar));
                    });
                }
                else
                {
                    // If "USR" holds no user, one is loaded through odService and stored there, so
                    // RefreshView and later readers reuse it.
                    NSUser _nsuser = Application.Current.Properties["USR"] as NSUser;
                    if (_nsuser == null)
                    {
                        _nsuser = AppVALVIVIO.odService.GetUser();
                        Application.Current.Properties["USR"] = _nsuser;
                    }
                    string _avatarBase64 = AppVALVIVIO.restServiceManager.GetCompanyAvatar(_nsuser.OId);
                    // The remote result is checked for empty as well as null, so an empty reply is
                    // neither saved nor shown.
                    if (!string.IsNullOrEmpty(_avatarBase64))
                    {
                        DependencyService.Get<ILoginParameters>().SaveCompanyAvatar(cid, _avatarBase64);
                        ci.Source = ImageSource.FromStream(() =>
                        {
                            return new MemoryStream(System.Convert.FromBase64String(_avatarBase64));
                        });
                    }
                }
            }

            // The expanding empty spacer pushes the End-aligned circle to the bottom of the
            // 180-high box.
            StackLayout boxcompany = new StackLayout()
            {
                Children = {
                    new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.StartAndExpand,
                    },
                    ci,
                }
            };

            maindash = new cwMainDashboards();

            // Proportional bounds (1,1,1,1) with All flags make the top block fill the whole
            // absolute layout.
            AbsoluteLayout.SetLayoutBounds(boxtop, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(boxtop, AbsoluteLayoutFlags.All);

            // Only the position is proportional here: (0,0) is the top-left corner, while 100 by
            // 180 are absolute sizes.
            AbsoluteLayout.SetLayoutBounds(boxcompany, new Rectangle(0, 0, 100, 180));
            AbsoluteLayout.SetLayoutFlags(boxcompany, AbsoluteLayoutFlags.PositionProportional);

            // The dashboard starts 200 units from the top (absolute y) and takes the full
            // proportional width and height.
            AbsoluteLayout.SetLayoutBounds(maindash, new Rectangle(0, 200, 1, 1));
            AbsoluteLayout.SetLayoutFlags(maindash, AbsoluteLayoutFlags.WidthProportional | AbsoluteLayoutFlags.HeightProportional);

            Content = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout()
                    {
                        Children =
                        {
                            new AbsoluteLayout()
                            {
                                Children =
                                {
                                    boxtop,
                                    boxcompany,
                                    maindash
                                }
                            }
                        }
                    }
                }
            };

            // Other platforms get secondary items: an icon-only item with priority 10 and change
            // company. With a company set, they also get receive and send items, each shown only
            // when parameter P0551 or P0550 is true.
            if (Device.RuntimePlatform != "iOS")
            {
                ToolbarItems.Add(new ToolbarItem() { Icon = "ic_action_more_vert.png", Priority = 10, Order = ToolbarItemOrder.Secondary });

                ToolbarItems.Add(new ToolbarItem() { Text = Resx.AppLocalization.LBL_CHANGECOMP, Order = ToolbarItemOrder.Secondary, Priority = 0, Icon = null, Command = new Command(async () => { await Navigation.PushAsync(new pgChangeCompany()); }) });

                if (Application.Current.Properties["ACMP"] != null)
                {
                    if (ParamHelper.GetBoolParameterValue("P0551"))
                    {
                        ToolbarItems.Add(new ToolbarItem() { Text = Resx.AppLocalization.SYNC_RECEIVEDATA, Order = ToolbarItemOrder.Secondary, Priority = 0, Icon = null, Command = new Command(async () => {
                            // Receiving is refused while unsent data exists; otherwise the user
                            // must confirm before the ppSyncGet popup opens without animation.
                            if (AppVALVIVIO.odService.IsAvailableUnsentMDOData())
                            {
                                this.OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Data = "Gönderilmeyen veriler mevcut! Otomatik Eşleme iptal edildi!", Type = mobileNSCoreLib.Objects.enumNotifyType.Warning });
                            }
                            else
                            {
                                bool _re = await DisplayAlert(Resx.AppLocalization.LBL_INFO, Resx.AppLocalization.ASK_GETTINGDATA, Resx.AppLocalization.BTN_YES, Resx.AppLocalization.BTN_NO);
                                if (_re)
                                {
                                    await Navigation.PushPopupAsync(new ppSyncGet(), false);
                                }
                            }
                        }) });
                    }

                    if (ParamHelper.GetBoolParameterValue("P0550"))
                    {
                        ToolbarItems.Add(new ToolbarItem() { Text = Resx.AppLocalization.SYNC_SENDDATA, Order = ToolbarItemOrder.Secondary, Priority = 0, Icon = null, Command = new Command(async () => {
                            // The company is checked again when the command runs; without one, a
                            // warning replaces the confirmation and the send popup.
                            if (Application.Current.Properties["ACMP"] != null)
                            {
                                bool _re = await DisplayAlert(Resx.AppLocalization.LBL_INFO, Resx.AppLocalization.ASK_SENDINGDATA, Resx.AppLocalization.BTN_YES, Resx.AppLocalization.BTN_NO);
                                if (_re)
                                {
                                    await Navigation.PushPopupAsync(new ppSyncSend(false), false);
                                }
                            }
                            else
                            {
                                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_UPDATEDATA });
                            }
                        }) });
                    }
                }
            }
            else
            {
                // On iOS only the change-company item is added, as a primary item; its constructor
                // action just returns, and the Command set in the initializer does the navigation.
                ToolbarItem olbCompany = new ToolbarItem(string.Empty, null, () =>
                {
                    return;
                })
                {
                    Text = Resx.AppLocalization.LBL_CHANGECOMP,
                    Order = ToolbarItemOrder.Primary,
                    Icon = null,
                    Priority = 0,
                    Command = new Command(async () => { await Navigation.PushAsync(new pgChangeCompany()); }),
                };

                ToolbarItems.Add(olbCompany);
            }

            // Base construction runs after the content and toolbar items are in place.
            base.ConstructUI();
        }

        /// <summary>
        /// Runs on every appearance, so it must cope with being called many times on the same
        /// controls.
        /// </summary>
        public void RefreshView()
        {
            NSUser _usr = Application.Current.Properties["USR"] as NSUser;
            if (_usr == null)
            {
                _usr = AppVALVIVIO.odService.GetUser();
                Application.Current.Properties["USR"] = _usr;
            }

            if (Application.Current.Properties["ACMP"] != null)
            {
                // The name is written only while the label is empty, so later calls keep the first
                // name shown.
                if (string.IsNullOrEmpty(lbluname.Text))
                {
                    lbluname.Text = (Application.Current.Properties["ACMP"] as NSCompany).Name;
                }

                maindash.PrepareDash();
            }

            // When "UPDREQ" is "Y", the item is created once, or removed first if it already
            // exists, and then added, so repeated calls leave one copy in the toolbar.
            if ((string)Application.Current.Properties["UPDREQ"] == "Y")
            {
                if (tbUpdate == null)
                {
                    tbUpdate = new ToolbarItem()
                    {
                        Text = Resx.AppLocalization.BTN_DOWNLOADUPDATE,
                        Priority = 0,
                        Order = ToolbarItemOrder.Primary,
                        Command = new Command(async () =>
                        {
                            LoginParams _lp = Application.Current.Properties["LPRMS"] as LoginParams;
                            Uri _uri = new Uri((_lp.RestUrl.Contains("@") ? "https://" + _lp.RestUrl.Replace("@", "") : "http://" + _lp.RestUrl) + "/NSMobileUpdates/valvivio.apk");

                            // The package URL goes to the system launcher before the notice is
                            // shown.
                            await Launcher.OpenAsync(_uri);

                            await DisplayAlert(Resx.AppLocalization.LBL_INFO, "Güncelleştirme yüklemesi başlatıldı. Yükleme tamamlanınca lütfen kurulumu yapınız!", Resx.AppLocalization.LBL_CLOSE);

                        }),
                    };
                }
                else
                {
                    ToolbarItems.Remove(tbUpdate);
                }

                ToolbarItems.Add(tbUpdate);
                return;
            }
            else
            {
                // Takes off an update item added earlier once an update is no longer requested.
                ToolbarItems.Remove(tbUpdate);

            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Returning from a pushed page such as pgChangeCompany also triggers this, refreshing
            // the dashboard and the update item.
            RefreshView();
        }
    }
}

/*
 * Builds the app's master-detail shell. The master side is a header with the user's avatar, name
 * and e-mail, an activity button and a menu list; the detail side is a page chosen at
 * construction. The constructor caches lookup data from the offline data service in
 * Application.Current.Properties under short keys. OnAppearing, the click handlers and the count
 * queries read those keys back, and the constructor may also start or roll over the day's
 * activity. OnAppearing fills the user labels, rebuilds the menu through PrepareModulItems,
 * updates the activity button and attaches the list and button handlers, which OnDisappearing
 * detaches. Selecting a menu entry dispatches on its numeric Id to a page, a popup or log-off, and
 * many entries share the same gates: local data present, company and branch chosen, an open
 * activity.
 */
using System;
using Rg.Plugins.Popup.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Resx;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Pages.CRM;
using teltaRia.Pages.Popups;
using teltaRia.Pages.ToGO;
using Rg.Plugins.Popup.Pages;
using teltaRia.Pages.WMS;
using teltaRia.Templates.MenuTemplates;
using teltaRia.Pages.Startup;
using mobileNSCoreLib.Db;
using ImageCircle.Forms.Plugin.Abstractions;
using System.IO;
using Acr.UserDialogs;
using Plugin.Media.Abstractions;

namespace teltaRia.Pages
{
    /// <summary>
    /// Master-detail root page. Everything it shows is built in code in the constructor, and its
    /// state is shared with the rest of the app through Application.Current.Properties rather than
    /// through fields.
    /// </summary>
    [Serializable]
    public class mpStartup : NSMasterPage
    {
        /// <summary>
        /// File names of the image behind the menu header and the icon of the master page.
        /// </summary>
        const string imgMenuBackgr = "sidebar.jpg";
        const string imgSettings = "settings.png";

        #region Controls

        /// <summary>
        /// Menu list bound to menuItems. Selections are routed to Lstmenu_ItemSelected, which
        /// switches on npMenuItem.Id.
        /// </summary>
        readonly ListView lstmenu;
        readonly Label lbluname;
        readonly Label lblemail;
        /// <summary>
        /// Start or end activity button. Its Command does nothing, so clicks are handled only by
        /// BtActivity_Clicked, attached in OnAppearing. Its visibility, style and text are reset by
        /// RefreshActivityButton.
        /// </summary>
        public VALVIVIOButton btActivity;
        #endregion

        /// <summary>
        /// Backing list for lstmenu. PrepareModulItems clears and refills this same instance each
        /// time, then rebinds it.
        /// </summary>
        readonly List<npMenuItem> menuItems = new List<npMenuItem>();

        /// <summary>
        /// When activePage is non-null it becomes the root of the detail navigation stack.
        /// Otherwise a parameter-driven default page is used.
        /// </summary>
        public mpStartup(Page activePage)
        {
            Title = "Pellano.SFA";
            BackgroundColor = Color.White;
            NavigationPage.SetHasNavigationBar(this, false);

            // Publishes this page under the "AMP" key so code elsewhere can reach the shell
            // through the application properties.
            Application.Current.Properties["AMP"] = this;

            #region MenuPage Controls

            // The name and e-mail labels start empty. OnAppearing uses an empty name as the signal
            // to load the user once.
            lbluname = new Label
            {
                BackgroundColor = Color.Transparent,
                FontAttributes = FontAttributes.Bold,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                TextColor = Color.White
            };

            lblemail = new Label
            {
                BackgroundColor = Color.Transparent,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                TextColor = Color.White
            };

            // Circular avatar that starts with a bundled placeholder image. The constructor
            // replaces it when a stored avatar exists.
            var imgAvatar = new CircleImage
            {
                BorderColor = Color.White,
                FillColor = Color.Transparent,
                BorderThickness = 2,
                HeightRequest = 72,
                WidthRequest = 72,
                Source = ImageSource.FromFile("uperson.png")
            };

            // Header content: 50 units of top padding, then a row holding the avatar beside a
            // vertically centred column of name and e-mail.
            var SearcResourceStack = new StackLayout
            {
                Padding = new Thickness(0, 50, 0, 10),
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Vertical,
                Children = {
                          new StackLayout { BackgroundColor = Color.Transparent,
                          Padding= new Thickness(10,4,0,10),
                          Orientation = StackOrientation.Horizontal,
                          Children =
                          {
                              imgAvatar,
                              new StackLayout
                              {
                                  BackgroundColor = Color.Transparent,
                                  Orientation = StackOrientation.Vertical,
                                  HorizontalOptions = LayoutOptions.FillAndExpand,
                                  VerticalOptions = LayoutOptions.Center,
                                  Children = {
                                      lbluname,
                                      lblemail
                                  }
                              }
                          } }
                    }
            };

            #endregion

            // The stored avatar arrives as a base64 string. When it is null, the placeholder image
            // stays.
            string avatar=DependencyService.Get<ILoginParameters>().LoadAvatar();
            Device.BeginInvokeOnMainThread(() =>
            {
                if (avatar != null)
                {
                    // The stream factory decodes the base64 text into a new MemoryStream on every
                    // call, so the image source can be loaded more than once without reusing a
                    // consumed stream.
                    imgAvatar.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(avatar)); });
                }
            });

            // Header grid with a fixed height of 240. Both children are added without a row or
            // column, so they share the single cell and the header stack is drawn over the
            // background image.
            var menuStack = new Grid { Padding = new Thickness(0, 0, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = Device.RuntimePlatform == Device.iOS ? 240 : 240 };
            menuStack.Children.Add(new Image { Source = ImageSource.FromFile(imgMenuBackgr),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Aspect = Aspect.AspectFill});
            menuStack.Children.Add(SearcResourceStack);

            #region Buttons
            // Starts hidden when parameter P3100 is true, the same case in which the constructor
            // manages the activity automatically. Starts green with the start text otherwise.
            btActivity = new VALVIVIOButton
            {
                IsVisible = !ParamHelper.GetBoolParameterValue("P3100"),
                Style = Styles.ButtonStyleThemeGreen,
                Text = AppLocalization.BTN_STARTACTIVITY.ToUpper(),
                Command = new Command(() =>
                {
                })
            };
            #endregion

            // Each npMenuItem is rendered through ImageMenuItemTemplate.
            lstmenu = new ListView { ItemTemplate = new DataTemplate(typeof(ImageMenuItemTemplate)), BackgroundColor = Color.White, SeparatorVisibility = SeparatorVisibility.Default, SeparatorColor = Colors.LightGray };

            #region Master
            // Master layout from top to bottom: header grid, padded activity button, then the menu
            // list, which fills the remaining height.
            var masterPage = new ContentPage
            {
                Title = "Menu",
                Icon = (FileImageSource)imgSettings,
                BackgroundColor = Color.White,
                Content = new StackLayout
                {
                    Children = {
                    menuStack,
                    new StackLayout
                    {
                        Padding= new Thickness(30, 5, 30, 5),
                        Children =
                        {
                            btActivity
                        }
                    },
                    new  StackLayout
                    {
                        BackgroundColor = Color.White,
                        Padding= new Thickness(10, 0, 10, 0),
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions= LayoutOptions.FillAndExpand,
                        Children =
                        {
                            lstmenu
                        }
                        }
                    }
                }
            };
            Master = masterPage;
            #endregion


            // Expects LoginParams to be stored under "LPRMS" before the page is built. A Company
            // or Branch value of -1 counts as not selected.
            var _login = Application.Current.Properties["LPRMS"] as LoginParams;
            // The cache below is loaded only when local data exists and both a company and a
            // branch are selected. If this block is skipped, "ACMP" and "ABCH" stay unset, and the
            // handlers that test them for null will refuse to continue.
            if (AppVALVIVIO.odService.IsDataExists() && _login.Company != -1 && _login.Branch != -1)
            {
                // Each key caches one result of the data service or the condition helpers. Later
                // code reads these entries instead of querying again; for example, the count
                // helpers take the company OID from "ACMP".
                Application.Current.Properties["BARTYPES"] = AppVALVIVIO.odService.GetBarcodeTypes();
                Application.Current.Properties["LOADINGSLIP"] = AppVALVIVIO.odService.IsRecordExists("PendingDisp");
                Application.Current.Properties["ROUTENOTIFI"] = AppVALVIVIO.odService.IsFieldNotificationforRouteList();
                Application.Current.Properties["ACMP"] = AppVALVIVIO.odService.GetCompany(_login.Company);
                Application.Current.Properties["ABCH"] = AppVALVIVIO.odService.GetBranch(_login.Branch);
                Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters(_login.Company);
                Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();
                Application.Current.Properties["IDFS"] = AppVALVIVIO.odService.GetItemDiscountTypes();
                Application.Current.Properties["DLG"] = ConditionHelper.GetDiscountLevelGivens();
                Application.Current.Properties["DL"] = ConditionHelper.GetDiscountLevels();
                Application.Current.Properties["DLC"] = ConditionHelper.GetDiscountLevelCriterias();
                Application.Current.Properties["PCUSG"] = ConditionHelper.GetProductCustomGroupItemsMem();
                Application.Current.Properties["HASPRCENTRY"] = ConditionHelper.HasPriceEntry();
                Application.Current.Properties["PRDPRC"] = ConditionHelper.GetProductPrices();
                Application.Current.Properties["ADDFDTYPE"] = AppVALVIVIO.odService.GetAddGrpDataTypes();

                // Records the id of the currently open activity, or null when GetExistingActivity
                // returns null.
                AppVALVIVIO.ActivityGuid = AppVALVIVIO.odService.GetExistingActivity()?.ActivityID;
                // Writes an open-type system log entry that carries the app version.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Version, null, AppVALVIVIO.appVersion, null, null);
                // Alarm data for work orders and appointments is built after the company and
                // branch are cached. The full parameter list is stored last.
                AlarmHelper.BuildAlarmWorkOrderData();
                AlarmHelper.BuildAlarmAppointmentData();
                Application.Current.Properties["PRMS"] = ParamHelper.GetParameterList();
            }

            // Runs whether or not the cache above was loaded. With P3100 true there is always an
            // activity for today. With no activity, a new one is started. With one started before
            // today, that one is ended and a new one is started. With one started today, nothing
            // changes. Example: an activity whose StartDate was yesterday is ended by its
            // ActivityID, and a fresh one is opened.
            if (ParamHelper.GetBoolParameterValue("P3100"))
            {
                var existingActivity = AppVALVIVIO.odService.GetExistingActivity();
                if (existingActivity == null)
                {
                    AppVALVIVIO.odService.StartNewActivity(0);
                }
                else
                {
                    if (existingActivity.StartDate < DateTime.Today)
                    {
                        AppVALVIVIO.odService.EndExistingActivity(existingActivity.ActivityID.Value, 0);
                        AppVALVIVIO.odService.StartNewActivity(0);
                    }
                }
            }


            #region DetailPage
            // An explicit activePage wins. Otherwise P3150 selects the route list in Sfa mode, and
            // anything else falls back to pgMine. Every choice is wrapped in a NavigationPage that
            // Styles.GenerateNavigationPage styles.
            if (activePage != null)
                Detail = Styles.GenerateNavigationPage(new NavigationPage(activePage));
            else
            {
                if (ParamHelper.GetBoolParameterValue("P3150"))
                {
                    Detail = Styles.GenerateNavigationPage(new NavigationPage(new pgRouteList(false, enumRouteListOpenMode.Sfa)));
                }
                else
                {
                    Detail = Styles.GenerateNavigationPage(new NavigationPage(new pgMine()));
                }
            }
            #endregion

            // Raised after the layout is in place, so the shell still opens when there is no local
            // data and only warns about it.
            if (!AppVALVIVIO.odService.IsDataExists())
            {
                (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                    Data = AppLocalization.MSG_ASKNODATA
                });
            }
        }

        /// <summary>
        /// Async void override. The awaited delay uses ConfigureAwait(false), so the code after it
        /// is not bound to the UI context. That is why the label updates, the menu rebuild and the
        /// button refresh below post their UI work with BeginInvokeOnMainThread.
        /// </summary>
        protected override async void OnAppearing()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);
            base.OnAppearing();
            try
            {
                // "UPDREQ" is cast to string, so it must hold a string or null. The value "Y"
                // triggers a refresh of pgMine when pgMine is directly the detail page.
                if ((((string)Application.Current.Properties["UPDREQ"]) == "Y")
                    && (this.Detail is pgMine))
                {
                    (Detail as pgMine).RefreshView();

                }
                // User details are loaded only while the name label is still empty. The "USR"
                // entry is used first, then the data service.
                if (string.IsNullOrEmpty(lbluname.Text))
                {
                    var _usr = Application.Current.Properties["USR"] as NSUser;
                    if (_usr == null) _usr = AppVALVIVIO.odService.GetUser();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lbluname.Text = _usr.FullName;
                        lblemail.Text = _usr.EMail;
                    });
                }
                // The menu is rebuilt and the activity button refreshed on every appearance, so
                // counts and visibility follow whatever changed on other pages.
                PrepareModulItems();
                RefreshActivityButton();

                // Handlers are attached here and removed in OnDisappearing. This pairing keeps a
                // single subscription per appearance.
                lstmenu.ItemSelected += Lstmenu_ItemSelected;
                btActivity.Clicked += BtActivity_Clicked;

                // A location is recorded only when a GPS position is cached, the database path is
                // set and a company is cached.
                if (Application.Current.Properties["GPS"] != null && AppVALVIVIO.dbService.database.databasePath != null
                    && Application.Current.Properties["ACMP"] != null)
                    AppVALVIVIO.odService.AddLocation(Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position);


                if (this.Detail is pgMine)
                {
                    (Detail as pgMine).RefreshView();
                }

                // Convert.ToBoolean returns false for a missing (null) entry, so this first-login
                // log entry is written only when "FIRSTLOGIN" was explicitly set true.
                if (Application.Current.Properties["ACMP"] != null && System.Convert.ToBoolean(Application.Current.Properties["FIRSTLOGIN"]))
                {
                    AppVALVIVIO.odService.AddSystemLog(true);
                }

                // Convert.ToString turns a missing "2GOVISIT" entry into an empty string, so the
                // automatic sync runs when that key is unset or empty on a first login. SyncData
                // clears "FIRSTLOGIN" when a company or branch is cached, which stops it from
                // running again.
                if (Convert.ToString(Application.Current.Properties["2GOVISIT"]) == "" && System.Convert.ToBoolean(Application.Current.Properties["FIRSTLOGIN"]))
                {
                    SyncData();
                }
            }
            catch (Exception ex)
            {
                (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                    Data = ex.Message
                });
            }
        }

        /// <summary>
        /// Undoes the subscriptions made in OnAppearing, so selection and button clicks are ignored
        /// while the page is not shown.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            lstmenu.ItemSelected -= Lstmenu_ItemSelected;
            btActivity.Clicked -= BtActivity_Clicked;
            lstmenu.ItemTapped -= (s, e) =>
            {
            };
        }
        /// <summary>
        /// The same button both starts and ends an activity, and both paths open pgActivity. The
        /// extra checks apply only when an activity already exists, which means the user is ending
        /// it.
        /// </summary>
        void BtActivity_Clicked(object sender, EventArgs e)
        {

            // Stops at the first failed gate. The order is: local data present, company and branch
            // cached, then the activity checks.
            if (!AppVALVIVIO.odService.IsDataExists())
            {
                (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                    Data = AppLocalization.MSG_ASKNODATA
                });
                return;
            }

            // The warning is logged as well as shown. DisplayAlert is not awaited, so the method
            // returns without waiting for the user to close it.
            if (Application.Current.Properties["ACMP"] == null || Application.Current.Properties["ABCH"] == null)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_SELECTCOMPANYBRANCH, null, null);
                DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SELECTCOMPANYBRANCH, AppLocalization.LBL_CLOSE);
                return;
            }

            // The order is unfinished visits, then mandatory surveys, then mandatory tasks. Only
            // the first condition that holds is reported.
            if (AppVALVIVIO.odService.GetExistingActivity() != null)
            {
                if (AppVALVIVIO.odService.IsAvailableVisitExistsForWholeSystem())
                {
                    (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                        Data = AppLocalization.WARN_UNFINISHEDVISITEXISTS
                    });
                    return;
                }
                if (AppVALVIVIO.odService.HasAvailableMandatorySurveyForWholeSystem())
                {
                    (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                        Data = AppLocalization.WARN_MANDATORYSURVEYS
                    });
                    return;
                }
                if (AppVALVIVIO.odService.HasAvailableMandatoryTaskForWholeSystem())
                {
                    (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                        Data = AppLocalization.WARN_MANDATORYTASKS
                    });
                    return;
                }
            }

            // The drawer is closed before the push, so pgActivity appears on the detail page's own
            // navigation stack in full view.
            IsPresented = false;
            Detail.Navigation.PushAsync(new pgActivity());
        }

        /// <summary>
        /// Automatic sync chosen by parameter P0800. "02" opens the get popup, "03" the send popup
        /// and "04" the send-and-get popup. An empty value or "01" does nothing, and so does any
        /// sync when the REST service is unavailable.
        /// </summary>
        void SyncData()
        {
            // Passes when either the company or the branch is cached. "FIRSTLOGIN" is cleared
            // before any sync decision, so a cancelled or skipped sync is not retried on the next
            // appearance.
            if (Application.Current.Properties["ACMP"] != null || Application.Current.Properties["ABCH"] != null)
            {
                Application.Current.Properties["FIRSTLOGIN"] = false;

                #region Parameters
                string _prmsync = ParamHelper.GetStringParameterValue("P0800");
                #endregion


                if (!string.IsNullOrEmpty(_prmsync) && _prmsync != "01" && AppVALVIVIO.restServiceManager.IsServiceAvailable())
                {
                    // Any unsent form data blocks the automatic sync entirely, and the user gets a
                    // warning notification instead.
                    if (AppVALVIVIO.odService.IsAvailableUnsentMDOData())
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Data = "Gönderilmeyen veriler mevcut! Otomatik Eşleme iptal edildi!",
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn
                        });
                    }
                    else
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (_prmsync == "02")
                            {
                                Navigation.PushPopupAsync(new ppSyncGet(), false);
                            }
                            else if (_prmsync == "03")
                            {
                                Navigation.PushPopupAsync(new ppSyncSend(false), false);
                            }
                            else if (_prmsync == "04")
                            {
                                Navigation.PushPopupAsync(new ppSyncAll(false), false);
                            }
                        });
                }
            }
        }
        /// <summary>
        /// Reacts to an update request flag. pgMine is refreshed whether it is the detail page
        /// itself or the current page of a detail NavigationPage. iOS gets an informational alert
        /// only, while other platforms can open the download.
        /// </summary>
        public async void CallUpdateNotifier()
        {
            if ((((string)Application.Current.Properties["UPDREQ"]) == "Y"))
            {
                if (this.Detail is pgMine)
                {
                    (this.Detail as pgMine).RefreshView();

                }
                else if (this.Detail is NavigationPage && (this.Detail as NavigationPage).CurrentPage is pgMine)
                {
                    ((this.Detail as NavigationPage).CurrentPage as pgMine).RefreshView();

                }

                if (Device.RuntimePlatform == Device.iOS)
                {
                    await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATE, AppLocalization.BTN_CANCEL);
                }
                else
                {
                    if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATE, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                    {
                        var _login = Application.Current.Properties["LPRMS"] as LoginParams;
                        await Launcher.OpenAsync(new Uri((_login.RestUrl.Contains("@") ? "https://" + _login.RestUrl.Replace("@", "") : "http://" + _login.RestUrl) + "/NSMobileUpdates/valvivio.apk"));
                        // Shown after the launcher opens the URL, as a reminder to finish the
                        // installation once the download completes.
                        await DisplayAlert(AppLocalization.LBL_INFO, "Güncelleştirme yüklemesi başlatıldı. Yükleme tamamlanınca lütfen kurulumu yapınız!", AppLocalization.LBL_CLOSE);
                    }
                }
            }
        }

        /// <summary>
        /// Posts to the main thread. pgMine is refreshed first, then the button is set. P3150 true
        /// hides the button. With no activity, the button shows green with the start text. An open
        /// activity (EndDate null) gives red with the end text. An ended activity hides the button.
        /// </summary>
        public void RefreshActivityButton()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (this.Detail is pgMine)
                {
                    (this.Detail as pgMine).RefreshView();
                }
                // The activity is read before the P3150 check, so the service call happens even
                // when the button is then hidden.
                var _existact = AppVALVIVIO.odService.GetExistingActivity();
                if (ParamHelper.GetBoolParameterValue("P3150"))
                {
                    btActivity.IsVisible = false;
                    return;
                }
                if (_existact != null)
                {
                    if (_existact.EndDate != null)
                    {
                        btActivity.IsVisible = false;
                    }
                    else
                    {
                        btActivity.IsVisible = true;
                        btActivity.Style = Styles.ButtonStyleThemeRed;
                        btActivity.Text = AppLocalization.BTN_ENDACTIVITY;
                    }
                }
                else
                {
                    btActivity.IsVisible = true;
                    btActivity.Style = Styles.ButtonStyleThemeGreen;
                    btActivity.Text = AppLocalization.BTN_STARTACTIVITY;
                }
            });

        }

        /// <summary>
        /// Async void handler. Setting SelectedItem to null at the end raises ItemSelected again
        /// with a null item, and that call stops at the null check.
        /// </summary>
        async void Lstmenu_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as npMenuItem;
            if (item == null)
                return;
            // These Ids match the ones PrepareModulItems assigns. An Id with no case falls to
            // default and only clears the selection.
            switch (item.Id)
            {
                case 10:
                    NavigatePage(new pgMine());
                    IsPresented = false;
                    break;
                // Customer visits need all of these: local data present, no pending mandatory
                // form, company and branch cached, and an activity that exists and has not ended.
                // Each refusal after the form check is logged as a warning and shown as an alert.
                case 20:
                    if (!AppVALVIVIO.odService.IsDataExists())
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.MSG_ASKNODATA
                        });
                        break;
                    }
                    // This gate uses return instead of break, so the code that clears the
                    // selection at the end of the method is skipped.
                    if (AppVALVIVIO.odService.HasAvailableMandatoryMDO(null))
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.WARN_MANDATORYMDOS
                        });
                        return;
                    }
                    if (Application.Current.Properties["ACMP"] == null || Application.Current.Properties["ABCH"] == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_SELECTCOMPANYBRANCH, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SELECTCOMPANYBRANCH, AppLocalization.LBL_CLOSE);
                        break;
                    }
                    var _existact = AppVALVIVIO.odService.GetExistingActivity();
                    if (_existact == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_NOACTIVITY, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_NOACTIVITY, AppLocalization.LBL_CLOSE);
                        break;
                    }

                    if (_existact.EndDate != null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_ACTIVITYENDWARNING, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ACTIVITYENDWARNING, AppLocalization.LBL_CLOSE);
                        break;
                    }

                    NavigatePage(new pgRouteList(false, enumRouteListOpenMode.Sfa));
                    IsPresented = false;
                    break;
                case 30:
                    NavigatePage(new pgMDOList());
                    IsPresented = false;
                    break;
                case 40:
                    NavigatePage(new pgTasks(enumTaskType.General));
                    IsPresented = false;
                    break;
                case 42:
                    NavigatePage(new pgSurvey(enumSurveyType.General));
                    IsPresented = false;
                    break;
                case 100:
                    NavigatePage(new pgDocuments(false));
                    IsPresented = false;
                    break;
                // Sync from the menu. The drawer closes first, mandatory forms block the sync, and
                // the send-and-get popup opens only after the user confirms.
                case 120:
                    IsPresented = false;
                    if (AppVALVIVIO.odService.HasAvailableMandatoryMDO(null))
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.WARN_MANDATORYMDOS
                        });
                        return;
                    }
                    if (await DisplayAlert(AppLocalization.LBL_INFO, AppLocalization.ASK_SYNCDATA, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                    {
                        await Navigation.PushPopupAsync(new ppSyncAll(false), false);
                    }
                    break;
                // The map page needs no activity or company check, only the absence of pending
                // mandatory forms.
                case 130:
                    IsPresented = false;
                    if (AppVALVIVIO.odService.HasAvailableMandatoryMDO(null))
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.WARN_MANDATORYMDOS
                        });
                        return;
                    }
                    NavigatePage(new pgtoGOMap(false));
                    break;
                case 140:
                    NavigatePage(new pgReports());
                    IsPresented = false;
                    break;
                case 200:
                    NavigatePage(new pgRouteRequestList());
                    IsPresented = false;
                    break;
                case 278:
                    NavigatePage(new pgExpenseList());
                    IsPresented = false;
                    break;
                // Pending dispatches. When P1321 is true, the slip page opens right after the data
                // check. Otherwise the entry passes the same gates as customer visits and opens
                // the route list in PendingDispatches mode.
                case 208:
                    if (!AppVALVIVIO.odService.IsDataExists())
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.MSG_ASKNODATA
                        });
                        break;
                    }
                    if (ParamHelper.GetBoolParameterValue("P1321"))
                    {
                        NavigatePage(new pgECSlips());
                        IsPresented = false;
                    }
                    else
                    {
                        if (AppVALVIVIO.odService.HasAvailableMandatoryMDO(null))
                        {
                            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                            {
                                Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                                Data = AppLocalization.WARN_MANDATORYMDOS
                            });
                            return;
                        }
                        if (Application.Current.Properties["ACMP"] == null || Application.Current.Properties["ABCH"] == null)
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_SELECTCOMPANYBRANCH, null, null);
                            await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SELECTCOMPANYBRANCH, AppLocalization.LBL_CLOSE);
                            break;
                        }
                        var _existact2 = AppVALVIVIO.odService.GetExistingActivity();
                        if (_existact2 == null)
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_NOACTIVITY, null, null);
                            await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_NOACTIVITY, AppLocalization.LBL_CLOSE);
                            break;
                        }

                        if (_existact2.EndDate != null)
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_ACTIVITYENDWARNING, null, null);
                            await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ACTIVITYENDWARNING, AppLocalization.LBL_CLOSE);
                            break;
                        }
                        NavigatePage(new pgRouteList(false, enumRouteListOpenMode.PendingDispatches));
                        IsPresented = false;
                    }
                    break;
                // Proposals: data, company and branch, and activity gates, with no mandatory form
                // check. It opens pgProposals with -1.
                case 209:
                    if (!AppVALVIVIO.odService.IsDataExists())
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.MSG_ASKNODATA
                        });
                        break;
                    }
                    if (Application.Current.Properties["ACMP"] == null || Application.Current.Properties["ABCH"] == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_SELECTCOMPANYBRANCH, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SELECTCOMPANYBRANCH, AppLocalization.LBL_CLOSE);
                        break;
                    }
                    var _existact3 = AppVALVIVIO.odService.GetExistingActivity();
                    if (_existact3 == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_NOACTIVITY, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_NOACTIVITY, AppLocalization.LBL_CLOSE);
                        break;
                    }

                    if (_existact3.EndDate != null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_ACTIVITYENDWARNING, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ACTIVITYENDWARNING, AppLocalization.LBL_CLOSE);
                        break;
                    }
                    NavigatePage(new pgProposals(-1));
                    IsPresented = false;
                    break;
                // Work orders pass the same gates as proposals and open the route list in
                // ServiceDesk mode.
                case 210:
                    if (!AppVALVIVIO.odService.IsDataExists())
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.MSG_ASKNODATA
                        });
                        break;
                    }
                    if (Application.Current.Properties["ACMP"] == null || Application.Current.Properties["ABCH"] == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_SELECTCOMPANYBRANCH, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SELECTCOMPANYBRANCH, AppLocalization.LBL_CLOSE);
                        break;
                    }
                    var _existact1 = AppVALVIVIO.odService.GetExistingActivity();
                    if (_existact1 == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_NOACTIVITY, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_NOACTIVITY, AppLocalization.LBL_CLOSE);
                        break;
                    }

                    if (_existact1.EndDate != null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_ACTIVITYENDWARNING, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ACTIVITYENDWARNING, AppLocalization.LBL_CLOSE);
                        break;
                    }
                    NavigatePage(new pgRouteList(false, enumRouteListOpenMode.ServiceDesk));
                    IsPresented = false;
                    break;
                // Hot-sale loading request. After the usual gates, any active request slip is
                // loaded and retyped so the slip page edits it. With no active slip, a null slip
                // is passed.
                case 232:
                    if (!AppVALVIVIO.odService.IsDataExists())
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.MSG_ASKNODATA
                        });
                        break;
                    }
                    if (Application.Current.Properties["ACMP"] == null || Application.Current.Properties["ABCH"] == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_SELECTCOMPANYBRANCH, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SELECTCOMPANYBRANCH, AppLocalization.LBL_CLOSE);
                        break;
                    }
                    var _existact20 = AppVALVIVIO.odService.GetExistingActivity();
                    if (_existact20 == null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_NOACTIVITY, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_NOACTIVITY, AppLocalization.LBL_CLOSE);
                        break;
                    }

                    if (_existact20.EndDate != null)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Startup, null, AppLocalization.MSG_ACTIVITYENDWARNING, null, null);
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ACTIVITYENDWARNING, AppLocalization.LBL_CLOSE);
                        break;
                    }
                    // An empty or null slip id means there is no active request, and _pslip stays
                    // null.
                    var _lrs = AppVALVIVIO.odService.GetActiveLoadingRequestSlip();
                    NSProductSlip _pslip = null;
                    if (!string.IsNullOrEmpty(_lrs))
                    {
                        _pslip = AppVALVIVIO.odService.GetOrderSlip(_lrs);
                        _pslip.Type = enumSlipType.HotSaleLoadingRequest;
                    }
                    NavigatePage(new pgWMSSlip(enumSlipType.HotSaleLoadingRequest, _pslip));
                    IsPresented = false;
                    break;
                // Log off. "ISLOGGED" is set to "X" and the application's main page is replaced
                // with the login page, which discards this shell and its detail stack.
                case 600:
                    IsPresented = false;
                    Application.Current.Properties["ISLOGGED"] = "X";
                    Application.Current.MainPage = Styles.GenerateNavigationPage(new NavigationPage(new pgLogin()));
                    break;
                // Settings require local data. IsPresented is cleared both before and after
                // navigation.
                case 800:
                    if (!AppVALVIVIO.odService.IsDataExists())
                    {
                        (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                            Data = AppLocalization.MSG_ASKNODATA
                        });
                        break;
                    }
                    IsPresented = false;
                    NavigatePage(new pgSettings());
                    IsPresented = false;
                    break;
                // Lists the stored portals in an action sheet with a null title and an upper-case
                // cancel button. Each entry must contain at least one '|'; its first two parts are
                // joined with ", " as the label. Choosing an entry pops the current page.
                case 810:
                    var cfg = new ActionSheetConfig();
                    cfg.SetTitle(null);
                    cfg.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                    foreach (var p in DependencyService.Get<ILoginParameters>().GetPortalList())
                    {
                        var p1 = p.Split('|');
                        cfg.Add(p1[0] + ", " + p1[1], () =>
                        {
                            Navigation.PopAsync();
                        });
                    }
                    UserDialogs.Instance.ActionSheet(cfg);
                    break;

                case 1160:
                    NavigatePage(new pgOperation());
                    IsPresented = false;
                    break;
                default:
                    break;
            }
            // Clearing the selection lets the same entry be chosen again, because ItemSelected
            // fires only when the selection changes.
            lstmenu.SelectedItem = null;
        }

        /// <summary>
        /// Total of unsent product slips, order slips and collections for the cached company.
        /// Example: 2, 1 and 3 unsent rows return 6, which the menu shows as " (6)". It needs
        /// "ACMP" to hold an NSCompany, which PrepareModulItems ensures before calling it.
        /// </summary>
        int GetSlipsCountString()
        {
            var i = 0;
            // The company OID is formatted straight into the SQL text. The same pattern is used by
            // every count helper below.
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from EProductSlip where Company = {0} and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (_query.Read())
                {
                    // A count(*) query always returns one row. GetValueInt32 returns a nullable
                    // value, and .Value unwraps it.
                    i = _query.GetValueInt32(0).Value;
                }
            }
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from EOrderSlip where Company = {0} and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (_query.Read())
                {
                    i += _query.GetValueInt32(0).Value;
                }
            }
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from ECollection where Company = {0} and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (_query.Read())
                {
                    i += _query.GetValueInt32(0).Value;
                }
            }

            return i;
        }

        /// <summary>
        /// Counts general duties (Type 0) that belong to the cached company or to no company.
        /// PrepareModulItems uses this number only to decide whether the duties entry appears.
        /// </summary>
        int GetAvDutyCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from Duty " +
                $" where (Company is null or Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID})  " +
                $"  and Type = 0 "))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }
        /// <summary>
        /// Same set as GetAvDutyCountString, minus the duties already answered for this company.
        /// Example: 5 duties with 3 answered gives 2, shown as " (2)". When all are answered, the
        /// entry still appears but with no count.
        /// </summary>
        int GetDutyCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from Duty " +
                $" where (Company is null or Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID})  " +
                $"  and Type = 0 " +
                $"  and OID not in (select Duty from EDutyAnswer where Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID}) "))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }

        /// <summary>
        /// Counts general surveys (Type 0) for the cached company or for no company. A nonzero
        /// result makes the survey entry appear.
        /// </summary>
        int GetAVSurveyCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from FieldSurvey " +
                $" where (Company is null or Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID})  " +
                $"  and Type = 0 "))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }
        /// <summary>
        /// Surveys from the same set that have no answer row for this company. The result becomes
        /// the count in the survey entry's title.
        /// </summary>
        int GetSurveyCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from FieldSurvey " +
                $" where (Company is null or Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID})  " +
                $"  and Type = 0 " +
                $"  and OID not in (select FieldSurvey from EFieldSurveyAnswer where Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID}) "))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }

        /// <summary>
        /// Counts general forms for the cached company or for no company. The data forms entry
        /// appears only when this is above zero.
        /// </summary>
        int GetMDOCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from MDO " +
                $" where (Company is null or Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID})  " +
                $"  and Type = 0 "))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }

        /// <summary>
        /// Work orders planned for today, with today formatted as yyyy-MM-dd and compared as a
        /// quoted literal. An order is counted only if it has a transaction for this company that
        /// is unsent or has status 5 or 10.
        /// </summary>
        int GetWorkOrderCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from WorkOrder " +
                $" where (Company is null or Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID})  " +
                $"  and PlannedDate = '{string.Format("{0:yyyy-MM-dd}", DateTime.Today)}'" +
                $"  and OID in (select WorkOrder from EWorkOrderTransaction where Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} and (IsSend = 0 or Status in (5,10)) ) "))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }

        /// <summary>
        /// Pending dispatch rows for the cached company, excluding rows whose DocumentNo is 'X'.
        /// </summary>
        int GetPendingDispCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery(
                $"select count(*) as ln from PendingDisp " +
               $" where Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} " +
               $"  and DocumentNo <> 'X' "))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }

        /// <summary>
        /// Proposals for the cached company that are neither sent nor deleted.
        /// </summary>
        int GetProposalCountString()
        {
            var i = 0;
            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery(
                $"select count(*) as ln from Proposal " +
               $" where Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} " +
               $"  and IsSend = 0 and IsDeleted = 0"))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }

        /// <summary>
        /// Expense transactions for the cached company that are not yet sent. The result becomes
        /// the count in the expense entry's title.
        /// </summary>
        int GetExpenseCountString()
        {
            var i = 0;

            #region
            using (var _query = AppVALVIVIO.dbService.database.CreateQuery(
                $"select count(*) as ln from EExpenseTr " +
               $" where Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} " +
               $"  and IsSend = 0"))
            {
                if (_query.Read())
                {
                    i = _query.GetValueInt32(0).Value;
                }
            }
            #endregion

            return i;
        }

        /// <summary>
        /// Rebuilds the menu in a fixed order: home, company-specific entries, reports, optional
        /// entries, sync, settings and log off. The list is cleared on the calling thread, while
        /// filling and rebinding run on the main thread. Errors become an error notification, and
        /// the list is then not rebound.
        /// </summary>
        public void PrepareModulItems()
        {
            menuItems.Clear();
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // The home entry is always first.
                    menuItems.Add(new npMenuItem
                    {
                        Id = 10,
                        Title = AppLocalization.CAP_MYPAGE,
                        ImageName = "ic_home.png"
                    });
                    // Every count helper reads the OID from "ACMP", so all company-specific
                    // entries and counts are built only when a company is cached.
                    if (Application.Current.Properties["ACMP"] != null)
                    {
                        if (ParamHelper.GetBoolParameterValue("X0100"))
                        {
                            menuItems.Add(new npMenuItem
                            {
                                Id = 130,
                                Title = "ToGo",
                                ImageName = "ic_map.png"
                            });
                        }
                        if (ParamHelper.GetBoolParameterValue("P1050"))
                        {
                            menuItems.Add(new npMenuItem
                            {
                                Id = 1160,
                                Title = "WMS",
                                ImageName = "ic_custvisit.png"
                            });
                        }

                        if (AppVALVIVIO.odService.IsRecordExists("RouteDef"))
                        {
                            menuItems.Add(new npMenuItem
                            {
                                Id = 20,
                                Title = AppLocalization.LBL_CUSTVISIT,
                                ImageName = "ic_custvisit.png"
                            });
                        }
                        #region New Features
                        // str holds the optional " (n)" suffix. It is reset before each entry that
                        // uses it, so no count leaks into the next title.
                        string str = "";
                        // The count is computed before the existence check. The entry appears when
                        // any WorkOrder record exists, and the suffix is added only when today's
                        // count is above zero.
                        var _woc = GetWorkOrderCountString();

                        if (AppVALVIVIO.odService.IsRecordExists("WorkOrder"))
                        {
                            if (_woc > 0)
                            {
                                str = " (" + _woc.ToString() + ")";
                            }
                            menuItems.Add(new npMenuItem
                            {
                                Id = 210,
                                Title = AppLocalization.LBL_WORKORDERS + str,
                                ImageName = "ic_date_range.png"
                            });
                        }
                        // With P1321 true, pending dispatches always appear with no count.
                        // Otherwise they appear only when PendingDisp records exist, with a count
                        // suffix when the count is above zero.
                        if (ParamHelper.GetBoolParameterValue("P1321"))
                        {
                            menuItems.Add(new npMenuItem
                            {
                                Id = 208,
                                Title = AppLocalization.LBL_PENDINGDISPATCHES,
                                ImageName = "ic_local_hotsale.png"
                            });
                        }
                        else
                        {
                            str = "";
                            var _pdc = GetPendingDispCountString();
                            if (AppVALVIVIO.odService.IsRecordExists("PendingDisp"))
                            {
                                if (_pdc > 0)
                                {
                                    str = " (" + _pdc.ToString() + ")";
                                }
                                menuItems.Add(new npMenuItem
                                {
                                    Id = 208,
                                    Title = AppLocalization.LBL_PENDINGDISPATCHES + str,
                                    ImageName = "ic_local_hotsale.png"
                                });
                            }
                        }

                        if (GetMDOCountString() > 0)
                        {
                            menuItems.Add(new npMenuItem
                            {
                                Id = 30,
                                Title = AppLocalization.LBL_DATAFORMS,
                                ImageName = "ic_dvr.png"
                            });
                        }
                        #endregion New Features
                        // Documents appear only when there are unsent slips or collections, so
                        // this entry never shows without a count.
                        str = "";
                        var _sc = GetSlipsCountString();
                        if (_sc > 0)
                        {
                            str = " (" + _sc.ToString() + ")";

                            menuItems.Add(new npMenuItem
                            {
                                Id = 100,
                                Title = AppLocalization.LBL_DOCUMENTS + str,
                                ImageName = "ic_docs.png"
                            });
                        }
                        #region Duty Survey aktif
                        // Visibility comes from the count of all general duties, while the title
                        // count comes from the unanswered ones.
                        var _dutc = GetDutyCountString();
                        str = "";
                        if (GetAvDutyCountString() > 0)
                        {
                            if (_dutc > 0)
                            {
                                str = " (" + _dutc.ToString() + ")";
                            }
                            menuItems.Add(new npMenuItem
                            {
                                Id = 40,
                                Title = AppLocalization.LBL_DUTIES + str,
                                ImageName = "ic_duty.png"
                            });

                        }
                        // _dutc is reused for surveys. str is reset only inside the branch, and
                        // only the survey title reads it there.
                        _dutc = GetSurveyCountString();
                        if (GetAVSurveyCountString() > 0)
                        {
                            str = "";
                            if (_dutc > 0)
                            {
                                str = " (" + _dutc.ToString() + ")";
                            }
                            menuItems.Add(new npMenuItem
                            {
                                Id = 42,
                                Title = AppLocalization.LBL_SURVEY + str,
                                ImageName = "ic_docs.png"
                            });

                        }
                        #endregion
                        #region HotSale
                        // When P0557 is true, the loading request entry is added. The marker "(*)"
                        // is appended when an active loading request slip exists.
                        if (ParamHelper.GetBoolParameterValue("P0557"))
                        {
                            var _actlrs = AppVALVIVIO.odService.GetActiveLoadingRequestSlip();

                            menuItems.Add(new npMenuItem
                            {
                                Id = 232,
                                Title = AppLocalization.LBL_HOTSALELOADINGREQUEST + (!string.IsNullOrEmpty(_actlrs) ? "(*)" : ""),
                                ImageName = "ic_local_hotsale.png"
                            });
                        }
                        #endregion

                    }

                    // Reports appear regardless of the company cache.
                    menuItems.Add(new npMenuItem
                    {
                        Id = 140,
                        Title = AppLocalization.LBL_REPORTS,
                        ImageName = "ic_report.png"
                    });

                    if (ParamHelper.GetBoolParameterValue("P0555"))
                    {
                        menuItems.Add(new npMenuItem
                        {
                            Id = 200,
                            Title = AppLocalization.LBL_ROUTEPLANREQUEST,
                            ImageName = "ic_dvr.png"
                        });
                    }

                    if (ParamHelper.GetBoolParameterValue("P1198"))
                    {
                        string estr = "";
                        // The expense count is computed only when P1198 is true. It still needs
                        // "ACMP", because GetExpenseCountString reads the company OID.
                        var _exptc = GetExpenseCountString();
                        if (_exptc > 0)
                        {
                            estr = " (" + _exptc.ToString() + ")";
                        }
                        menuItems.Add(new npMenuItem
                        {
                            Id = 278,
                            Title = AppLocalization.LBL_EXPENSEENTRY + estr,
                            ImageName = "ic_dvr.png"
                        });
                    }

                    // Sync is shown by default. When a company is cached and P0552 exists, P0552
                    // alone decides. Example: company cached and P0552 false hides sync; no
                    // company cached shows it.
                    bool fla = true;
                    if (Application.Current.Properties["ACMP"] != null && ParamHelper.IsParameterValueExists("P0552"))
                    {
                        fla = false;
                        if (ParamHelper.GetBoolParameterValue("P0552"))
                        {
                            fla = true;
                        }
                    }
                    if (fla)
                    {
                        menuItems.Add(new npMenuItem
                        {
                            Id = 120,
                            Title = AppLocalization.LBL_SYNC,
                            ImageName = "ic_sync.png"
                        });
                    }
                    // Settings and log off always close the list, in that order.
                    menuItems.Add(new npMenuItem
                    {
                        Id = 800,
                        Title = AppLocalization.BTN_SETTINGS,
                        ImageName = "ic_set.png"
                    });
                    menuItems.Add(new npMenuItem
                    {
                        Id = 600,
                        Title = AppLocalization.BTN_LOGOFF,
                        ImageName = "ic_logoff.png"
                    });

                    // The list is a plain List<T>, which raises no change notifications. Setting
                    // ItemsSource to null before rebinding the same instance makes the ListView
                    // read the new contents.
                    lstmenu.BeginRefresh();
                    lstmenu.ItemsSource = null;
                    lstmenu.ItemsSource = menuItems;
                    lstmenu.EndRefresh();
                }
                catch (Exception ex)
                {
                    (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                        Data = ex.Message
                    });
                }
            });
        }
    }
}

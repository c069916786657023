/*
 * Builds the login screen and runs the sign-in flow. ConstructUI lays out the fields and fills
 * them from stored login parameters and the saved avatar. It adds a toolbar action that fills the
 * URL and user name from a stored portal list, and it may start a login at once when remember-me
 * is on. BtnOk_Clicked checks the user name, then works on a background task: when the REST
 * service answers it logs in online, matches the device ID and saves the parameters; otherwise it
 * compares the input against the stored parameters. Both paths set the per-user database name,
 * initialise the database and replace the main page with mpStartup, and failures return the
 * controls to their idle state and raise a warning.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using ImageCircle.Forms.Plugin.Abstractions;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Resx;
using Acr.UserDialogs;
using mobileNSCoreLib;
using teltaRia.Core.Utils;
using teltaRia.Core.Objects;
using teltaRia.Core.Data;

namespace teltaRia.Pages
{
    /// <summary>
    /// ConstructUI builds the whole page once, while the button handler is attached only while the
    /// page is shown.
    /// </summary>
    public class pgLogin : NSPage 
    {
        Button btnOk;

        Entry edtUName;
        Entry edtPass;
        Entry edtUrl;

        private const String lblCopyRight = "© 1998-2017";

        private const String imgNameLogo = "logologin.png";
        private const String icSettings = "ic_action_sort.png";
        private const String imgUPerson = "uperson.png";

        Switch swRememberMe;
        Button btCustomDomain;
        ActivityIndicator indicator;

        /// <summary>
        /// Company and branch stay -1 unless stored parameters exist; the page has no input for
        /// them, so they pass unchanged into the parameters saved after an online login.
        /// </summary>
        int company = -1;
        int branch = -1;

        /// <summary>
        /// Parameters loaded at construction; they are the only record the offline path checks
        /// credentials against, so when this is null offline login is refused.
        /// </summary>
        LoginParams prms;

        public override void ConstructUI()
        {
            Title = null;

            edtUName = new Entry() { Placeholder = AppLocalization.LBL_USERNAME, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, Style = Styles.EntryStyle };
            edtPass = new Entry() { Placeholder = AppLocalization.LBL_PASSWORD, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, Style = Styles.EntryStyle, IsPassword = true };
            edtUrl = new Entry() { Placeholder = AppLocalization.LBL_SERVERURL, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, Style = Styles.EntryStyle, IsVisible = false };

            // The button and the URL entry share grid row 2; pressing the button hides it and
            // shows the entry in its place. The entry starts hidden even when stored parameters
            // have filled it.
            btCustomDomain = new Button() { Text = AppLocalization.BTN_CUSTOMDOMAIN, Style = Styles.ButtonStyleThemeWhite,
                Command = new Command(() => {
                    btCustomDomain.IsVisible = false;
                    edtUrl.IsVisible = true;
                }) };

            swRememberMe = new Switch();

            // Five auto-height rows and star columns of 1:8:1, so every control sits in the middle
            // column, which takes 8 of every 10 parts of the grid width.
            Grid pagecont = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Center,

                RowDefinitions =
                {
                    new RowDefinition
                        {
                            Height = GridLength.Auto
                        },
                    new RowDefinition
                        {
                            Height = GridLength.Auto
                        },
                    new RowDefinition
                        {
                            Height = GridLength.Auto
                        },
                    new RowDefinition
                        {
                            Height = GridLength.Auto
                        },
                    new RowDefinition
                        {
                            Height = GridLength.Auto
                        }
                },

                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            btnOk = new Button() { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, Style = Styles.ButtonStyleThemeRed, Text = AppLocalization.BTN_LOGON};

            indicator = new ActivityIndicator() { VerticalOptions = LayoutOptions.Center, Color = Color.Black , IsVisible = false};

            pagecont.Children.Add(edtUName, 1, 0);
            pagecont.Children.Add(edtPass, 1, 1);
            pagecont.Children.Add(edtUrl, 1, 2);
            pagecont.Children.Add(btCustomDomain, 1, 2);
            pagecont.Children.Add(btnOk, 1, 3);
            // The switch value is stored with the parameters and decides whether the password is
            // restored the next time the page is built.
            pagecont.Children.Add(new StackLayout() { Orientation = StackOrientation.Horizontal, Children = { swRememberMe, new Label() { Text = AppLocalization.LBL_REMEMBERME } } }, 1, 4);
            pagecont.Children.Add(indicator, 1, 5);

            // Scrolling content: a 200-high coloured header with the logo, a 40-high spacer, the
            // field grid, then the footer labels with the app version.
            StackLayout Backg = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new Grid()
                    {
                        BackgroundColor = Colors.MainColor,
                        VerticalOptions = LayoutOptions.Start,
                        HeightRequest = 200,
                        Children =
                        {
                            new Image
                            {
                                HorizontalOptions = LayoutOptions.Center,
                                VerticalOptions = LayoutOptions.Center,
                                Source = ImageSource.FromFile(imgNameLogo),
                                Aspect = Aspect.AspectFit
                            }
                        }
                    },
                    new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        HeightRequest = 40
                    },
                    pagecont,
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        HeightRequest = 80,
                        Children =
                        {
                            new Label
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                HorizontalTextAlignment = TextAlignment.Center,
                                FontSize = FontSizeHelper.GetFontSize(NSFontSize.SMALL),
                                TextColor = Color.Black,
                                Text = AppLocalization.LBL_DALBERAAS
                            },
                            new Label // Copyright
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                HorizontalTextAlignment = TextAlignment.Center,
                                FontSize = FontSizeHelper.GetFontSize(NSFontSize.SMALL),
                                TextColor = Color.Black,
                                Text = lblCopyRight + "  ver." + AppVALVIVIO.appVersion
                            }
                        }
                    }
                }
            };

            CircleImage uImage = new CircleImage
            {
                BorderColor = Color.White,
                BorderThickness = 3,
                FillColor = Color.Transparent,
                WidthRequest = 92,
                HeightRequest = 92,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Center,
                Source = ImageSource.FromFile(imgUPerson)
            };
            
            // The expanding empty stack pushes the 92-high avatar to the bottom of this 220-high
            // layout, so it spans roughly 128 to 220 from the top and overlaps the lower edge of
            // the 200-high header.
            StackLayout alayout = new StackLayout()
            {
                Children =
                {
                    new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.StartAndExpand
                    }
                }
            };

            alayout.Children.Add(uImage);

            ScrollView svLogin = new ScrollView() { Content = Backg};
            
            
            // Proportional bounds (1,1,1,1) with the All flag make the scroll view fill the whole
            // absolute layout.
            AbsoluteLayout.SetLayoutBounds(svLogin, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(svLogin, AbsoluteLayoutFlags.All);


            // Only the position is proportional: x 0.5 centres the layout horizontally, while
            // width 100 and height 220 are absolute units.
            AbsoluteLayout.SetLayoutBounds(alayout, new Rectangle(0.5, 0, 100, 220));
            AbsoluteLayout.SetLayoutFlags(alayout, AbsoluteLayoutFlags.PositionProportional);

            // alayout is added after svLogin, so the avatar is drawn on top of the scrolling
            // content.
            AbsoluteLayout container = new AbsoluteLayout { Children = { svLogin, alayout } };

            Content = container;

            // Fill the form from stored parameters; the password is restored only when RememberMe
            // was saved as true.
            prms = DependencyService.Get<ILoginParameters>().LoadParameters();

            if(prms != null)
            {
                company = prms.Company;
                branch = prms.Branch;

                edtUName.Text = prms.UserName;
                edtUrl.Text = prms.RestUrl;
                swRememberMe.IsToggled = prms.RememberMe;

                if (prms.RememberMe)
                     edtPass.Text = prms.Password;

                // Only the URL and user name are passed here, not the password.
                DependencyService.Get<ILoginParameters>().UpdatePortalInfo(new LoginParams() { RestUrl = prms.RestUrl, UserName = prms.UserName });

            }

            // The stored avatar is a Base64 string; the stream factory decodes it into a new
            // MemoryStream each time the image source opens it.
            String avatar = DependencyService.Get<ILoginParameters>().LoadAvatar();
            if(avatar!=null)
                uImage.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(avatar)));

            // The portal list is read once, so the sheet shows the entries as they were when the
            // page was built.
            var _list = DependencyService.Get<ILoginParameters>().GetPortalList();

            var btnSettings = new ToolbarItem("btnSettings", icSettings, () =>
            {
                var actionSheetConfig = new ActionSheetConfig();
                actionSheetConfig.SetTitle(null);
                actionSheetConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);
                foreach (string str in _list)
                {
                    // Each entry is split on '|': part 0 is both the sheet caption and the URL,
                    // and part 1 is the user name; for example "srv|ann" fills URL "srv" and user
                    // "ann". _str is declared inside the loop, so each action keeps its own entry.
                    string[] _str = str.Split('|');
                    actionSheetConfig.Add(_str[0], () => {
                        edtUrl.Text = _str[0];
                        edtUName.Text = _str[1];
                    });
                }

                UserDialogs.Instance.ActionSheet(actionSheetConfig);
            }, ToolbarItemOrder.Default, 0);

            ToolbarItems.Add(btnSettings);


            // Auto-login: unless the ISLOGGED property holds "X", a toggled remember-me switch
            // calls the handler directly, before OnAppearing has attached it to the button.
            if (Convert.ToString(Application.Current.Properties["ISLOGGED"]) != "X" && swRememberMe.IsToggled)
                BtnOk_Clicked(btnOk, null);

            Application.Current.Properties["FIRSTLOGIN"] = true;

            base.ConstructUI();
        }

        /// <summary>
        /// Subscribing here and removing the handler in OnDisappearing keeps one handler attached
        /// while the page is visible, so repeated appearances don't stack click handlers.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            btnOk.Clicked += BtnOk_Clicked;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            btnOk.Clicked -= BtnOk_Clicked;
        }

        private void BtnOk_Clicked(object sender, EventArgs e)
        {
            Unfocus();

            // Cleared at the start of every attempt, whether it succeeds or not.
            Application.Current.Properties["ISLOGGED"] = "";

            String _uname = edtUName.Text;
            String _pass = edtPass.Text;
            String _url = edtUrl.Text;
            bool _isremember = swRememberMe.IsToggled;

            // Trimming happens before the task starts; a blank URL such as "  " becomes "" and
            // later falls back to the default host inside the task.
            if (!String.IsNullOrEmpty(_url))
                _url = _url.Trim();

            // An empty user name only shows a warning; no task starts and the indicator and button
            // are left as they were.
            if (string.IsNullOrEmpty(edtUName.Text))
            {
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.warning,
                    Data = AppLocalization.MSG_PLEASEENTERYOURLOGIN
                });
                return;
            }

            // The button stays disabled until the attempt ends, so two logins can't overlap; each
            // failure branch re-enables it on the main thread.
            indicator.IsVisible = true;
            indicator.IsRunning = true;

            btnOk.IsEnabled = false;

            // Network, device-ID and database work run off the UI thread, and page changes go back
            // through Device.BeginInvokeOnMainThread.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // ONLINE LOGIN

                    if (String.IsNullOrEmpty(_url))
                        _url = "ns.demo.example";

                    // The service is activated with the entered credentials; IsServiceAvailable
                    // then selects the online path, and any other result falls through to the
                    // offline check against prms.
                    AppVALVIVIO.restServiceManager.ActivateRestService(_uname, _pass, _url);

                    if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                    {
                        // Any exception in this block, including the one thrown for a null user,
                        // reaches the outer catch as MSG_LOGINFAILED, so its own message is
                        // replaced.
                        try
                        {
                            if (AppVALVIVIO.restServiceManager.IsAppUpdateRequired())
                                Application.Current.Properties["UPDREQ"] = "Y";

                            (Application.Current as AppVALVIVIO).ResetAppProperties();

                            teltaRia.Core.Objects.NSUser user = AppVALVIVIO.restServiceManager.GetUser(_uname, _pass);
                             
                            if (user != null)
                            {
                                LoginParams prmsO = new LoginParams()
                                {
                                    UserName = _uname,
                                    Password = _pass,
                                    RestUrl = _url,
                                    UserId = user.OId,
                                    Company = company,
                                    Branch = branch,
                                    RememberMe = _isremember
                                };

                                // CHECK DEVICEID OVER DATABOOK AND SET OR MATCH
                                IFileSystem fs = DependencyService.Get<IFileSystem>();
                                // When the server holds no device ID for the user, this device's
                                // ID is pushed and adopted, so the comparison below passes; a
                                // later login from another device then fails the match.
                                string userdeviceid = AppVALVIVIO.restServiceManager.GetUserDeviceID();
                                string devid = fs.GetDeviceID();

                                if (string.IsNullOrEmpty(userdeviceid))
                                {
                                    userdeviceid = devid;
                                    AppVALVIVIO.restServiceManager.PushUserDeviceID(devid);
                                }

                                // On a mismatch the attempt stops before any parameters, avatar or
                                // database name are saved, and only the indicator and button are
                                // restored.
                                if (devid != userdeviceid)
                                {
                                    (Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = "CİHAZ ID EŞLEŞMİYOR! LÜTFEN YÖNETİCİNİZ İLE GÖRÜŞÜN!"});

                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        indicator.IsVisible = false;
                                        indicator.IsRunning = false;

                                        btnOk.IsEnabled = true;
                                    });
                                    return;
                                }

                                // A null or empty avatar from the server leaves the previously
                                // saved one in place.
                                string avatarImg = AppVALVIVIO.restServiceManager.GetUserAvatar(user.OId);
                                if (!String.IsNullOrEmpty(avatarImg))
                                {
                                    DependencyService.Get<ILoginParameters>().SaveAvatar(avatarImg);
                                }

                                DependencyService.Get<ILoginParameters>().SaveParameters(prmsO);
                                DependencyService.Get<ILoginParameters>().UpdatePortalInfo(prmsO);

                                // SET IMPORTANT PARAMETERS ON APP
                                Application.Current.Properties["LPRMS"] = prmsO;
                                // Each user gets a separate local database named after the user
                                // id, for example UserId 42 gives "42.db3"; the name is set before
                                // dbService.Init runs.
                                AppVALVIVIO.dbService.database.SetDbName((Application.Current.Properties["LPRMS"] as LoginParams).UserId.ToString() + ".db3");

                                // INITIALIZE AND FILL APPDB 
                                IProgressDialog progress = UserDialogs.Instance.Progress(new ProgressDialogConfig() { MaskType = MaskType.Clear });
                                // The dialog is disposed when the block ends, whether Init
                                // succeeds or throws.
                                using (progress)
                                {
                                    progress.Title = AppLocalization.DB_INITIALIZING;
                                    progress.Show();

                                    try
                                    {
                                        AppVALVIVIO.dbService.Init();
                                        progress.Hide();

                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            Application.Current.MainPage = Styles.GenerateNavigationPage(new NavigationPage(new mpStartup(null)));
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        // A database failure is handled here rather than in the
                                        // inner catch, so its own message is shown and the REST
                                        // service is deactivated.
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            indicator.IsVisible = false;
                                            indicator.IsRunning = false;

                                            btnOk.IsEnabled = true;

                                            AppVALVIVIO.restServiceManager.DeActivateRestService();
                                        });

                                        OnNotify(new NSNotify()
                                        {
                                            Type = enumNotifyType.warning,
                                            Data = ex.Message
                                        });
                                    }

                                    // Returning here after both success and a database failure
                                    // keeps this block from reaching the outer catch.
                                    return;
                                };

                            }
                            else
                            {
                                throw new Exception(AppLocalization.MSG_LOGINFAILED);
                            }
                        }
                        catch
                        {
                            throw new Exception(AppLocalization.MSG_LOGINFAILED);
                        }
                    }

                    // OFFLINE LOGIN
                    else
                    {
                        // Offline login needs stored parameters. A null password is compared as
                        // empty, so an empty entry matches a stored empty password.
                        if (prms != null)
                        {
                            if (_uname == prms.UserName && ((_pass??"") == prms.Password))
                            {
                                // The stored parameters are written back as loaded, so a different
                                // URL or remember-me value entered on this attempt isn't saved in
                                // the offline path.
                                DependencyService.Get<ILoginParameters>().SaveParameters(prms);

                                // SET IMPORTANT PARAMETERS ON APP
                                Application.Current.Properties["LPRMS"] = prms;
                                AppVALVIVIO.dbService.database.SetDbName((Application.Current.Properties["LPRMS"] as LoginParams).UserId.ToString() + ".db3");

                                // INITIALIZE AND FILL APPDB 
                                IProgressDialog progress = UserDialogs.Instance.Progress();
                                using (progress)
                                {
                                    progress.Title = AppLocalization.DB_INITIALIZING;
                                    progress.Show();

                                    AppVALVIVIO.dbService.Init();
                                    progress.Hide();
                                }

                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    Application.Current.MainPage = Styles.GenerateNavigationPage(new NavigationPage(new mpStartup(null)));
                                });
                            }
                            else
                            {
                                throw new Exception(AppLocalization.MSG_LOGINFAILED);
                            }
                        }
                        else
                        {
                            // Reached when the service is unavailable and nothing was stored, so
                            // there is nothing to check the credentials against.
                            throw new Exception(AppLocalization.MSG_SERVICENOTALIVE);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Restores the indicator and button and deactivates the REST service on the
                    // main thread, then raises the exception message as a warning.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        indicator.IsVisible = false;
                        indicator.IsRunning = false;

                        btnOk.IsEnabled = true;

                        AppVALVIVIO.restServiceManager.DeActivateRestService();
                    });

                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.warning,
                        Data = ex.Message
                    });
                }

            });
        }
    }
}

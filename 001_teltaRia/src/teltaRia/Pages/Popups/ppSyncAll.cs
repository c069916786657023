/*
 * A blocking progress popup that runs a full data sync when it first appears and reacts to the
 * sync's notifications until it closes. OnAppearing subscribes to restServiceManager.OnNotify,
 * activates the REST service with the saved login parameters and checks the device ID. It then
 * sends pending data if a company is already selected, and fetches data. Progress events update
 * the labels and bar. Notifier events with Percentage 3, 4 or 5 end the sync on the UI thread.
 * They work through shared Application.Current.Properties entries such as "LPRMS", "ACMP", "ABCH"
 * and "AMP", which this code both reads and rewrites.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppSyncAll : PopupPage 
    {
        ProgressBar bar;
        Label lbl;
        Label lblsub;

        /// <summary>
        /// Set once on the first OnAppearing so the sync does not start again if the popup appears
        /// a second time.
        /// </summary>
        bool _isStarted;
        bool _isvisitend;
        public ppSyncAll(bool isvisitend)
        {
            _isvisitend = isvisitend;
            CloseWhenBackgroundIsClicked = false;

            lbl = new Label { FontAttributes = FontAttributes.Bold };
            lblsub = new Label { TextColor = Colors.DarkGray };
            bar = new ProgressBar { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 14 };

            StackLayout mainLayout = new StackLayout
            {
                Spacing = 10,
                Margin = new Thickness(30, 30, 30, 30),
                Padding = new Thickness(20, 30, 20, 20),
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 200,
                Orientation = StackOrientation.Vertical,
                Children = {
                 new ActivityIndicator { HorizontalOptions = LayoutOptions.Center, IsRunning=true},
                 lbl,
                 lblsub,
                 bar
                }
            };
            this.Content = mainLayout;

        }

        /// <summary>
        /// Starts the sync and relies on RestServiceManager_OnNotify to close the popup on success.
        /// The failure and device-mismatch paths close it here.
        /// </summary>
        protected override async void OnAppearing()
        {
            ((Application.Current.Properties["AMP"] as NSMasterPage).Detail).ForceLayout();
            ForceLayout();
            base.OnAppearing();

            if (!_isStarted)
            {
                _isStarted = true;
                // The handler is attached before any sync call so that no progress or completion
                // event is missed. OnDisappearing removes it.
                AppVALVIVIO.restServiceManager.OnNotify += RestServiceManager_OnNotify;
                ForceLayout();

                LoginParams _lprms = Application.Current.Properties["LPRMS"] as LoginParams;

                var fileSystem = DependencyService.Get<IFileSystem>();
                try
                {
                    // Uses the user name, password and REST URL stored under "LPRMS". If that
                    // entry is missing or not a LoginParams, the exception lands in the catch
                    // below.
                    AppVALVIVIO.restServiceManager.ActivateRestService(_lprms.UserName, _lprms.Password, _lprms.RestUrl);

                    string userDeviceID = AppVALVIVIO.restServiceManager.GetUserDeviceID();
                    string currdeviceId = fileSystem.GetDeviceID();
                    // If the server has no device ID for the user, the current device ID is
                    // registered and adopted. The first device to sync therefore always passes the
                    // check below.
                    if (string.IsNullOrEmpty(userDeviceID))
                    {
                        userDeviceID = currdeviceId;
                        AppVALVIVIO.restServiceManager.PushUserDeviceID(currdeviceId);
                    }

                    bool _isgo = true;
                    // When parameter P2100 is on, a device ID that differs from the registered one
                    // closes the popup with an exclamation message, and no sync is run.
                    if (ParamHelper.GetBoolParameterValue("P2100"))
                    {
                        if (currdeviceId != userDeviceID)
                        {
                            _isgo = false;
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Exclamation, Data = "CİHAZ ID EŞLEŞMİYOR! LÜTFEN YÖNETİCİNİZ İLE GÖRÜŞÜN!" });
                        }
                        else
                            _isgo = true;
                    }

                    if (_isgo)
                    {
                        // Pending data is sent only when a company is already selected. Data is
                        // always fetched afterwards.
                        if (Application.Current.Properties["ACMP"] != null)
                            await AppVALVIVIO.restServiceManager.SyncSendData(true);

                        await AppVALVIVIO.restServiceManager.SyncGetData();
                    }
                }
                catch
                {
                    // Any exception from activation, the device ID calls or either sync call ends
                    // up here and shows the same device-ID warning.
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                    (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "CİHAZ ID BİLGİSİ ALINAMADI!" });
                }
            }
        }

        protected override void OnDisappearing()
        {
            // Detaching the handler stops a closed popup from reacting to later sync events.
            AppVALVIVIO.restServiceManager.OnNotify -= RestServiceManager_OnNotify;
            base.OnDisappearing();
        }

        /// <summary>
        /// Events may arrive off the UI thread, so label changes are marshalled to the main thread.
        /// Events not flagged as notifier carry progress, and the others use Percentage as a code
        /// for how the sync ended.
        /// </summary>
        private async void RestServiceManager_OnNotify(object sender, RestServiceManager.NotifySyncEventArgs e)
        {
            if (!e.Data.IsNotifier)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lbl.Text = e.Data.Label;
                    lblsub.Text = e.Data.SubDesc;
                });
                // The bar animates linearly over 250 ms to the value carried in Percentage.
                await bar.ProgressTo(e.Data.Percentage, 250, Easing.Linear);
            }
            else
            {
                // Percentage 3 is the success path: it resolves the company and branch, caches
                // lookups, refreshes the main page and reports SYNC_COMPLETE.
                if (e.Data.Percentage == 3)
                {
                    Device.BeginInvokeOnMainThread(() => {
                        LoginParams _lprms = Application.Current.Properties["LPRMS"] as LoginParams;
                        // The loop runs at most twice. If the saved company is not in the local
                        // Company table, both IDs are reset to -1 and the loop repeats through the
                        // else branch. For example, Company 7 and Branch 3 with no Company row 7
                        // become -1/-1, and then the first company row is chosen.
                        while (true)
                        {
                            // The saved company is used only when both company and branch are set,
                            // meaning neither is -1.
                            if (_lprms.Company != -1 && _lprms.Branch != -1)
                            {
                                NSCompany _comp = null;
                                using (IDbQuery qcomp = AppVALVIVIO.dbService.database.CreateQuery("select OID, Code, Name from Company" + " where OID = " + _lprms.Company))
                                    if (qcomp.Read())
                                        _comp = new NSCompany { OID = qcomp.GetValueInt32(0).Value, Code = qcomp.GetValueString(1), Name = qcomp.GetValueString(2) };

                                NSBranch _bran = null;
                                if (_comp != null)
                                {
                                    // The branch is looked up by its own OID and not checked
                                    // against the company, so "ABCH" can be null even when a
                                    // company is found.
                                    string qStr = string.Format("select OID, Code, Name from Branch where OID = {0}  ", _lprms.Branch);
                                    using (IDbQuery qbran = AppVALVIVIO.dbService.database.CreateQuery(qStr))
                                        if (qbran.Read())
                                            _bran = new NSBranch { OID = qbran.GetValueInt32(0).Value, Code = qbran.GetValueString(1), Name = qbran.GetValueString(2) };
                                }

                                // A missing company triggers the fallback pass. A missing branch
                                // alone is accepted and stored as null.
                                if (_comp == null)
                                {
                                    _lprms.Company = -1;
                                    _lprms.Branch = -1;
                                    continue;
                                }
                                else
                                {
                                    Application.Current.Properties["ACMP"] = _comp;
                                    Application.Current.Properties["ABCH"] = _bran;
                                    // The decimal parameters and the local currency depend on the
                                    // selected company, so they are reloaded after it is set.
                                    Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters((Application.Current.Properties["ACMP"] as NSCompany).OID);
                                    Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();

                                    break;
                                }
                            }
                            else
                            {
                                // The fallback takes the first row the Company query returns, then
                                // the first branch of that company, or -1 if it has none.
                                NSCompany _comp = null;
                                using (IDbQuery qcomp = AppVALVIVIO.dbService.database.CreateQuery("select OID, Code, Name from Company"))
                                    if (qcomp.Read())
                                        _comp = new NSCompany { OID = qcomp.GetValueInt32(0).Value, Code = qcomp.GetValueString(1), Name = qcomp.GetValueString(2) };

                                // If the Company table is empty, nothing in Properties or the
                                // login parameters is changed.
                                if (_comp != null)
                                {
                                    NSBranch _bran = null;
                                    string qStr = string.Format("select OID, Code, Name from Branch where Company = {0}  ", _comp.OID);
                                    using (IDbQuery qbran = AppVALVIVIO.dbService.database.CreateQuery(qStr))
                                        if (qbran.Read())
                                            _bran = new NSBranch { OID = qbran.GetValueInt32(0).Value, Code = qbran.GetValueString(1), Name = qbran.GetValueString(2) };

                                    (Application.Current.Properties["LPRMS"] as LoginParams).Company = _comp.OID;
                                    (Application.Current.Properties["LPRMS"] as LoginParams).Branch = _bran != null ? _bran.OID : -1;
                                    Application.Current.Properties["ACMP"] = _comp;
                                    Application.Current.Properties["ABCH"] = _bran;
                                    Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters((Application.Current.Properties["ACMP"] as NSCompany).OID);
                                    Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();
                                    // The chosen company and branch are persisted so they are used
                                    // on the next login.
                                    DependencyService.Get<ILoginParameters>().SaveParameters(Application.Current.Properties["LPRMS"] as LoginParams);
                                }
                            }
                            // Ends the loop after the fallback pass whether or not a company was
                            // found.
                            break;
                        }

                        // The company avatar is fetched with the user's OId but saved under the
                        // company OID, so both "ACMP" and "USR" must be set.
                        if (Application.Current.Properties["ACMP"] != null && Application.Current.Properties["USR"] != null)
                        {
                            NSUser _usr = Application.Current.Properties["USR"] as NSUser;
                            string avatar = AppVALVIVIO.restServiceManager.GetCompanyAvatar(_usr.OId);
                            if (!string.IsNullOrEmpty(avatar))
                                DependencyService.Get<ILoginParameters>().SaveCompanyAvatar((Application.Current.Properties["ACMP"] as NSCompany).OID, avatar);
                        }

                        // These lookups are cached in Properties after every sync so that other
                        // pages read the freshly synced data from memory.
                        Application.Current.Properties["BARTYPES"] = AppVALVIVIO.odService.GetBarcodeTypes();
                        Application.Current.Properties["LOADINGSLIP"] = AppVALVIVIO.odService.IsRecordExists("PendingDisp");
                        Application.Current.Properties["ROUTENOTIFI"] = AppVALVIVIO.odService.IsFieldNotificationforRouteList();
                        Application.Current.Properties["DLG"] = ConditionHelper.GetDiscountLevelGivens();
                        Application.Current.Properties["DL"] = ConditionHelper.GetDiscountLevels();
                        Application.Current.Properties["DLC"] = ConditionHelper.GetDiscountLevelCriterias();
                        Application.Current.Properties["PCUSG"] = ConditionHelper.GetProductCustomGroupItemsMem();
                        Application.Current.Properties["HASPRCENTRY"] = ConditionHelper.HasPriceEntry();
                        Application.Current.Properties["PRDPRC"] = ConditionHelper.GetProductPrices();

                        Application.Current.Properties["ADDFDTYPE"] = AppVALVIVIO.odService.GetAddGrpDataTypes();
                        Application.Current.Properties["PRMS"] = ParamHelper.GetParameterList();

                        // Clears this cached entry so it is rebuilt from the new data when next
                        // needed.
                        Application.Current.Properties["TMMATGR"] = null;

                        // The module menu and the page refresh apply only when the main page is an
                        // mpStartup.
                        if (Application.Current.Properties["AMP"] is mpStartup)
                        {
                            (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();

                            #region DAY ACTIVITY
                            // With P3100 on, a day activity is kept open. If none exists one is
                            // started. An activity that started yesterday at 14:30 is truncated to
                            // yesterday's midnight, which is before today, so it is ended and a
                            // new one started. One that started today at 08:00 is kept.
                            if (ParamHelper.GetBoolParameterValue("P3100"))
                            {
                                npActivityInfo _acts = AppVALVIVIO.odService.GetExistingActivity();
                                if (_acts == null)
                                    AppVALVIVIO.odService.StartNewActivity(0);
                                else
                                {
                                    DateTime from = new DateTime(_acts.StartDate.Year, _acts.StartDate.Month, _acts.StartDate.Day, 0, 0, 0);
                                    if (from < DateTime.Today)
                                    {
                                        AppVALVIVIO.odService.EndExistingActivity(_acts.ActivityID.Value, 0);
                                        AppVALVIVIO.odService.StartNewActivity(0);
                                    }

                                }
                            }
                            #endregion

                            bool isvisited = false;
                            // With P3150 on, the detail page is switched to an SFA route list
                            // unless it already is one, and the activity button is hidden. The
                            // refresh below is then skipped.
                            if (ParamHelper.GetBoolParameterValue("P3150") && !((Application.Current.Properties["AMP"] as mpStartup).Detail is pgRouteList))
                            {
                                isvisited = true;
                                (Application.Current.Properties["AMP"] as mpStartup).btActivity.IsVisible = false;
                                (Application.Current.Properties["AMP"] as mpStartup).Detail = Core.Helpers.Styles.GenerateNavigationPage(new NavigationPage(new pgRouteList(false, enumRouteListOpenMode.Sfa)));
                            }

                            if (!isvisited)
                            {
                                // Otherwise the visible page is refreshed, either the detail page
                                // itself or the current page of a navigation detail, provided it
                                // implements INSPage.
                                if ((Application.Current.Properties["AMP"] as mpStartup).Detail is INSPage)
                                    ((Application.Current.Properties["AMP"] as mpStartup).Detail as INSPage).RefreshPage();
                                else if ((Application.Current.Properties["AMP"] as mpStartup).Detail is NavigationPage && ((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage is INSPage)
                                    (((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage as INSPage).RefreshPage();
                            }
                        }

                        // The pop is not awaited, so the completion notice is raised while the
                        // popup is still closing.
                        Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                        (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Info, Data = Resx.AppLocalization.SYNC_COMPLETE });
                    });
                }
                else if (e.Data.Percentage == 4)
                {
                    Device.BeginInvokeOnMainThread(() => {
                        // Builds the error text: the SYNC_ERROR header, a newline, then each error
                        // followed by CR LF.
                        string msg = Resx.AppLocalization.SYNC_ERROR + "\n";
                        if (e.Data.Errors != null)
                        {
                            for (int j = 0; j < e.Data.Errors.Count; j++)
                                msg = msg + e.Data.Errors[j] + Convert.ToChar(13) + Convert.ToChar(10);
                        }
                        // The alert is not awaited, so the menu refresh and popup close below run
                        // without waiting for the user to dismiss it.
                        DisplayAlert(Resx.AppLocalization.LBL_WARN, msg, Resx.AppLocalization.LBL_CLOSE);

                        (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();
                        // Even after a failed sync, the visible page is refreshed so it shows
                        // whatever data is now stored locally.
                        if ((Application.Current.Properties["AMP"] as mpStartup).Detail is INSPage)
                            ((Application.Current.Properties["AMP"] as mpStartup).Detail as INSPage).RefreshPage();
                        else if ((Application.Current.Properties["AMP"] as mpStartup).Detail is NavigationPage && ((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage is INSPage)
                            (((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage as INSPage).RefreshPage();

                        // PopAsync is not awaited, so this catch only covers exceptions thrown
                        // while the pop is being started.
                        try
                        {
                            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
                        }
                        catch { }
                    });
                }
                else if (e.Data.Percentage == 5)
                {
                    // Percentage 5 closes the popup and, when the main page is an mpStartup, calls
                    // its update notifier.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);

                        if (Application.Current.Properties["AMP"] is mpStartup)
                        {
                            (Application.Current.Properties["AMP"] as mpStartup).CallUpdateNotifier();                            
                        }
                    });                    
                }
            }
        }
    }
}

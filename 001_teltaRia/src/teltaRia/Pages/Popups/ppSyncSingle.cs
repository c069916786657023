/*
 * Shows a modal progress popup while a single record, identified by the id passed to the
 * constructor, is sent through the shared rest service manager, and reacts to that manager's
 * notify events. OnAppearing subscribes the handler and starts the send once, and OnDisappearing
 * unsubscribes. Progress events update the labels and bar. Notifier events with values 3, 4 and 5
 * close the popup; value 3 also reloads the company, branch and cached lookup data in
 * Application.Current.Properties, and values 3 and 4 refresh the main page. All popup and page
 * work in the handler is marshalled onto the main thread.
 */
using System;
using Rg.Plugins.Popup.Pages;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using teltaRia.Resx;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using System.Net.Http;
using mobileNSCoreLib;
using mobileNSCoreLib.Data;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Paging;

namespace teltaRia.Pages.Popups
{
    /// <summary>
    /// Popup page with no XAML; its whole visual tree is built in code in the constructor.
    /// </summary>
    public class ppSyncSingle : PopupPage
    {
        /// <summary>
        /// The bar, main label and sub label are kept as fields so the notify handler can update
        /// them after construction.
        /// </summary>
        Xamarin.Forms.ProgressBar bar = null;
        Xamarin.Forms.Label lbl = null;
        Xamarin.Forms.Label lblsub = null;

        /// <summary>
        /// Set on the first OnAppearing so the subscription and send run once per instance, even if
        /// the popup appears again.
        /// </summary>
        private bool _isStarted = false;
        /// <summary>
        /// Id of the record to send, passed unchanged to SyncSendProductSlip.
        /// </summary>
        private string _oid;

        /// <summary>
        /// Builds a fixed-height white card: a running activity indicator, a bold status label, a
        /// dark-gray sub label and the progress bar, stacked vertically.
        /// </summary>
        public ppSyncSingle(string oid)
        {
            _oid = oid;

            // Tapping outside does not dismiss the popup; the notify handler pops it with
            // PopupNavigation.
            CloseWhenBackgroundIsClicked = false;

            lbl = new Xamarin.Forms.Label() { FontAttributes = FontAttributes.Bold };
            lblsub = new Xamarin.Forms.Label() { TextColor = Core.Helpers.Colors.DarkGray};

            bar = new Xamarin.Forms.ProgressBar()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 14
            };

            Xamarin.Forms.StackLayout content = new Xamarin.Forms.StackLayout()
            {
                Spacing = 10,
                Margin = new Thickness(30, 30, 30, 30),
                Padding = new Thickness(20, 30, 20, 20),
                BackgroundColor = Xamarin.Forms.Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 200,
                Orientation = StackOrientation.Vertical,
                Children = {
                    new ActivityIndicator { HorizontalOptions= LayoutOptions.Center, IsRunning= true },
                    lbl, lblsub, bar
                }
            };

            // The stack layout is the page's only content; the labels start empty until the first
            // progress event.
            this.Content = content;
        }

        /// <summary>
        /// Forces a layout of the "AMP" page's Detail and of this popup before calling the base
        /// method, so both are measured when the popup shows.
        /// </summary>
        protected override async void OnAppearing()
        {
            (Application.Current.Properties["AMP"] as NSMasterPage).Detail.ForceLayout();
            ForceLayout();

            base.OnAppearing();
  
            // Guard so a second appearance does not subscribe again or start a second send.
            if (!_isStarted)
            {
             
                _isStarted = true;

                // The handler is attached before the send starts, so no notification raised during
                // the send is missed.
                AppVALVIVIO.restServiceManager.OnNotify += RestServiceManager_OnNotify;
                ForceLayout();

                // The send runs only when the "ACMP" entry is non-null; the key must already
                // exist, because the Properties dictionary indexer throws on a missing key.
                if((Application.Current.Properties["ACMP"] != null))
                  await AppVALVIVIO.restServiceManager.SyncSendProductSlip(_oid);
            }
        }

        protected override void OnDisappearing()
        {
            // Detaches the handler so the shared manager no longer updates this popup once it is
            // gone.
            AppVALVIVIO.restServiceManager.OnNotify -= RestServiceManager_OnNotify;

            base.OnDisappearing();
        }

        
        /// <summary>
        /// Handles events from the shared manager. Events without IsNotifier carry progress; events
        /// with IsNotifier carry a status value in Percentage, and only 3, 4 and 5 are acted on.
        /// </summary>
        private async void RestServiceManager_OnNotify(object sender, RestServiceManager.NotifySyncEventArgs e)
        {
            if (!e.Data.IsNotifier)
            {
                // The label text is set on the main thread because the event may arrive on another
                // thread.
                Device.BeginInvokeOnMainThread(() => { lbl.Text = e.Data.Label; lblsub.Text = e.Data.SubDesc; });
                // Animates the bar to the new value over 250 ms; a ProgressBar's progress spans 0
                // to 1, so any value of 1 or more shows a full bar.
                await bar.ProgressTo(e.Data.Percentage, 250, Easing.Linear);
            }
            else
            {
                // Status 3: shows the SYNC_COMPLETE alert, reloads the active company and branch,
                // rebuilds cached lookups, refreshes the main page and closes the popup.
                if (e.Data.Percentage == 3)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(AppLocalization.LBL_INFO, AppLocalization.SYNC_COMPLETE, AppLocalization.LBL_CLOSE);

                        // loginParams is the same object stored under "LPRMS", so resetting its
                        // fields below changes the stored entry too.
                        LoginParams loginParams = (Application.Current.Properties["LPRMS"] as LoginParams);

                        NSCompany company = null;

                        // Runs at most twice. If the saved company is found, the first pass
                        // breaks. If not, both ids are set to -1 and the second pass takes the
                        // fallback branch, which always breaks.
                        while (true)
                        {
                            // Both saved ids must be set (not -1) to try restoring the saved
                            // company and branch.
                            if (((loginParams.Company != -1) && (loginParams.Branch != -1)))
                            {
                                company = null;

                                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery("select " +
                                                                                           " OID, Code, Name " +
                                                                                           " from Company where OID = " + loginParams.Company.ToString()))
                                {

                                    // Only the first row is read; no row leaves company null.
                                    if (dr.Read())
                                    {
                                        company = new NSCompany()
                                        {
                                            OID = dr.GetValueInt32(0).Value,
                                            Code = dr.GetValueString(1),
                                            Name = dr.GetValueString(2)
                                        };
                                    }
                                }

                                NSBranch branch = null;

                                // The branch is looked up only when the company exists; a missing
                                // branch row leaves branch null, and that null is still stored.
                                if (company != null)
                                {
                                    string qry = string.Format("select " +
                                                           " OID, Code, Name " +
                                                           " from Branch where OID = {0}  ", loginParams.Branch);

                                    using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(qry))
                                    {
                                        if (q.Read())
                                        {
                                            branch = new NSBranch()
                                            {
                                                OID = q.GetValueInt32(0).Value,
                                                Code = q.GetValueString(1),
                                                Name = q.GetValueString(2)
                                            };
                                        }
                                    }
                                }

                                // On success the company, branch, decimal parameters for that
                                // company and local currency code are stored together, then the
                                // loop ends.
                                if(company != null)
                                {
                                   Application.Current.Properties["ACMP"] = company;
                                   Application.Current.Properties["ABCH"] = branch;
                                   Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters((Application.Current.Properties["ACMP"] as NSCompany).OID);

                                   Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();

                                   break;
                                }
                                else
                                {
                                   // Resetting to -1 sends the next pass into the fallback branch.
                                   // For example, with Company 7 and no row 7, the second pass
                                   // picks the first company in the table instead.
                                   loginParams.Company = -1;
                                   loginParams.Branch = -1;
                                }
                            }
                            else
                            {
                                // Fallback: takes the first row of Company and the first Branch
                                // row whose Company matches its OID.
                                NSCompany company1 = null;

                                using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery("select " +
                                                                                           " OID, Code, Name " +
                                                                                           " from Company "))
                                {

                                    if (dr.Read())
                                    {
                                        company1 = new NSCompany()
                                        {
                                            OID = dr.GetValueInt32(0).Value,
                                            Code = dr.GetValueString(1),
                                            Name = dr.GetValueString(2)
                                        };
                                    }
                                }

                                if (company1 != null)
                                {
                                    NSBranch branch1 = null;

                                    string qry = string.Format("select " +
                                                           " OID, Code, Name " +
                                                           " from Branch where Company = {0}  ", company1.OID);

                                    using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(qry))
                                    {
                                        if (q.Read())
                                        {
                                            branch1 = new NSBranch()
                                            {
                                                OID = q.GetValueInt32(0).Value,
                                                Code = q.GetValueString(1),
                                                Name = q.GetValueString(2)
                                            };
                                        }
                                    }

                                    (Application.Current.Properties["LPRMS"] as LoginParams).Company = company1.OID;
                                    (Application.Current.Properties["LPRMS"] as LoginParams).Branch = (branch1 != null) ? branch1.OID : -1;

                                    Application.Current.Properties["ACMP"] = company1;
                                    Application.Current.Properties["ABCH"] = branch1;
                                    Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters((Application.Current.Properties["ACMP"] as NSCompany).OID);

                                    Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();

                                    DependencyService.Get<ILoginParameters>().SaveParameters(Application.Current.Properties["LPRMS"] as LoginParams);
                                }

                                // Breaks even when the Company table is empty; in that case
                                // "ACMP", "ABCH" and the login ids are left unchanged.
                                break;
                            }
                        }


                        // The company avatar is fetched only when both a company and a user are
                        // present, using the user's OId. It is saved under the company OID only if
                        // the returned string is non-empty.
                        if ((Application.Current.Properties["ACMP"] != null) && (Application.Current.Properties["USR"] != null))
                        {
                            NSUser user = Application.Current.Properties["USR"] as NSUser;

                            string img64 = AppVALVIVIO.restServiceManager.GetCompanyAvatar(user.OId);

                            if (!string.IsNullOrEmpty(img64))
                            {
                                DependencyService.Get<ILoginParameters>().SaveCompanyAvatar((Application.Current.Properties["ACMP"] as NSCompany).OID, img64);
                            }
                        }

                        // Rebuilds each cached lookup from the local data after the sync, so
                        // screens read fresh values from Properties.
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

                        // Clears the "TMMATGR" cache rather than reloading it.
                        Application.Current.Properties["TMMATGR"] = null;

                        // True only when "AMP" holds an mpStartup. Module items are rebuilt, then
                        // the Detail is refreshed: directly if it is an INSPage, or through the
                        // NavigationPage's current page if that is an INSPage.
                        if ((Application.Current.Properties["AMP"] as mpStartup) is mpStartup)
                        {
                            (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();

                            if ((((Application.Current.Properties["AMP"] as mpStartup).Detail) as INSPage) is INSPage)
                            {
                                ((((Application.Current.Properties["AMP"] as mpStartup).Detail) as INSPage) as INSPage).RefreshPage();
                            }
                            else if ((((Application.Current.Properties["AMP"] as mpStartup).Detail) as NavigationPage) is NavigationPage)
                            {
                                if ((((((Application.Current.Properties["AMP"] as mpStartup).Detail) as NavigationPage).CurrentPage) as INSPage) is INSPage)
                                {
                                    (((((Application.Current.Properties["AMP"] as mpStartup).Detail) as NavigationPage).CurrentPage) as INSPage).RefreshPage();
                                }
                            }
                        }

                        // Closes the popup without animation; this is the end of the success path.
                        PopupNavigation.Instance.PopAsync(false);
                    });
                }
                else if (e.Data.Percentage == 4)
                {
                    // Status 4: builds an error text from SYNC_ERROR plus each error message,
                    // shows it, refreshes the main page and closes the popup.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        string err = AppLocalization.SYNC_ERROR + "\n";

                        if (e.Data.Errors != null)
                        {
                            for (int i = 0; i < e.Data.Errors.Count; i++)
                                err += e.Data.Errors[i] + System.Convert.ToChar(13).ToString() + System.Convert.ToChar(10).ToString();
                        }


                        DisplayAlert(AppLocalization.LBL_WARN, err, AppLocalization.LBL_CLOSE);

                        ////not successful but some controls may have been created




                        (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();

                        // Same Detail refresh as in the completion path, applied whether the
                        // Detail is an INSPage or a NavigationPage whose current page is one.
                        if ((((Application.Current.Properties["AMP"] as mpStartup).Detail) as INSPage) is INSPage)
                        {
                            ((((Application.Current.Properties["AMP"] as mpStartup).Detail) as INSPage) as INSPage).RefreshPage();
                        }
                        else if ((((Application.Current.Properties["AMP"] as mpStartup).Detail) as NavigationPage) is NavigationPage)
                        {
                            if ((((((Application.Current.Properties["AMP"] as mpStartup).Detail) as NavigationPage).CurrentPage) as INSPage) is INSPage)
                            {
                                (((((Application.Current.Properties["AMP"] as mpStartup).Detail) as NavigationPage).CurrentPage) as INSPage).RefreshPage();
                            }
                        }


                        // Any exception from closing the popup on this path is caught and ignored.
                        try
                        {
                           PopupNavigation.Instance.PopAsync(false);
                        }
                        catch { }
                    });
                }
                else if (e.Data.Percentage == 5)
                {
                    // Status 5: closes the popup first, then, if "AMP" is an mpStartup, calls its
                    // CallUpdateNotifier.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        PopupNavigation.Instance.PopAsync(false);

                        if ((Application.Current.Properties["AMP"] as mpStartup) is mpStartup)
                        {
                            (Application.Current.Properties["AMP"] as mpStartup).CallUpdateNotifier();
                        }
                    });
                }

               
            }
        }

      
    }
}

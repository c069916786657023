/*
 * Shows a modal progress popup while a full data download runs through the shared
 * `restServiceManager`, then applies the outcome to application-wide state. The first
 * `OnAppearing` subscribes the handler to `OnNotify` and awaits `SyncGetData`, and
 * `OnDisappearing` unsubscribes it. Each notification either updates the labels and bar, or, when
 * it is flagged as a notifier, picks an outcome by its `Percentage` value. A value of 3 reloads
 * the company, branch and cached lookup data into `Application.Current.Properties`, 4 reports
 * errors and 5 starts the update notifier. Each of these three outcomes closes the popup, and 3
 * and 4 also rebuild and refresh the startup page first.
 */
using System;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppSyncGet : PopupPage
    {
        ProgressBar bar;
        Label lbl;
        Label lblsub;
        /// <summary>
        /// Set on the first appearance only, so the sync is not started again and the handler is
        /// not added twice if the popup appears more than once.
        /// </summary>
        private bool _isStarted = false;

        public ppSyncGet()
        {
            // Background taps must not close the popup while the sync runs, because only the
            // notification handler closes it.
            this.CloseWhenBackgroundIsClicked = false;
            lbl = new Label { FontAttributes = FontAttributes.Bold };
            lblsub = new Label { TextColor = Colors.DarkGray };
            bar = new ProgressBar { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 14 };

            var _contentStack = new StackLayout()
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
                    new ActivityIndicator{ HorizontalOptions = LayoutOptions.Center, IsRunning = true },
                    lbl,
                    lblsub,
                    bar
                }
            };
            this.Content = _contentStack;
        }

        /// <summary>
        /// The object stored under "AMP" must be an `NSMasterPage`, otherwise the `as` cast yields
        /// null and the call throws.
        /// </summary>
        protected override async void OnAppearing()
        {
            (Application.Current.Properties["AMP"] as NSMasterPage).Detail.ForceLayout();
            this.ForceLayout();

            base.OnAppearing();
            if (!_isStarted)
            {
                _isStarted = true;
                // The handler is subscribed before the sync is awaited, so notifications raised
                // while the download runs reach this popup.
                AppVALVIVIO.restServiceManager.OnNotify += RestServiceManager_OnNotify;
                this.ForceLayout();
                await AppVALVIVIO.restServiceManager.SyncGetData();
            }
        }

        protected override void OnDisappearing()
        {
            // Unsubscribes from the shared manager so a closed popup stops reacting to later sync
            // events.
            AppVALVIVIO.restServiceManager.OnNotify -= RestServiceManager_OnNotify;
            base.OnDisappearing();
        }

        /// <summary>
        /// `Percentage` has two meanings: for progress events it feeds the bar, and for notifier
        /// events it is a status code where only 3, 4 and 5 act. Label text is set through
        /// `BeginInvokeOnMainThread` because the event may be raised off the UI thread.
        /// </summary>
        async void RestServiceManager_OnNotify(object sender, RestServiceManager.NotifySyncEventArgs e)
        {
            if (!e.Data.IsNotifier)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lbl.Text = e.Data.Label;
                    lblsub.Text = e.Data.SubDesc;
                });
                // `ProgressBar` progress runs from 0 to 1, so `Percentage` acts as a fraction
                // here; for example, 0.5 animates the bar to half over 250 ms.
                await bar.ProgressTo(e.Data.Percentage, 250, Easing.Linear);
            }
            else
            {
                if (e.Data.Percentage == 3)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(Resx.AppLocalization.LBL_INFO, Resx.AppLocalization.SYNC_COMPLETE, Resx.AppLocalization.LBL_CLOSE);
                        LoginParams prms = Application.Current.Properties["LPRMS"] as LoginParams;
                        // Saved login parameters use -1 for "not chosen". When both the company
                        // and the branch are set, they are looked up by `OID`; otherwise a default
                        // company and branch are picked and written back.
                        if (prms.Company != -1 && prms.Branch != -1)
                        {
                            NSCompany comp = null;
                            // Only the first row is read. `comp` stays null when the saved company
                            // is not in the local database.
                            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery("select OID, Code, Name from Company where OID = " + prms.Company.ToString()))
                            {
                                if (q.Read())
                                    comp = new NSCompany { OID = q.GetValueInt32(0).Value, Code = q.GetValueString(1), Name = q.GetValueString(2) };
                            }
                            NSBranch br = null;
                            // The branch is looked up only when the company exists, so a missing
                            // company also leaves the branch null.
                            if (comp != null)
                            {
                                string qs = "select OID, Code, Name from Branch where OID = {0}  ";
                                using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format(qs, prms.Branch)))
                                {
                                    if (q.Read())
                                        br = new NSBranch { OID = q.GetValueInt32(0).Value, Code = q.GetValueString(1), Name = q.GetValueString(2) };
                                }
                            }
                            // These are stored even when null, which replaces any earlier company
                            // or branch objects.
                            Application.Current.Properties["ACMP"] = comp;
                            Application.Current.Properties["ABCH"] = br;

                            // `DPRM` is only recomputed when a company was found; otherwise it
                            // keeps its earlier value.
                            if (comp != null)
                                Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters((Application.Current.Properties["ACMP"] as NSCompany).OID);
                            Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();
                        }
                        else
                        {
                            // The query has no filter or ordering, so the default company is
                            // whichever row the database returns first.
                            NSCompany comp = null;
                            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery("select OID, Code, Name from Company"))
                            {
                                if (q.Read())
                                    comp = new NSCompany { OID = q.GetValueInt32(0).Value, Code = q.GetValueString(1), Name = q.GetValueString(2) };
                            }
                            // When no company exists at all, no keys are set and the login
                            // parameters stay at -1.
                            if (comp != null)
                            {
                                NSBranch br = null;
                                // Picks the first branch of the chosen company. When none exists,
                                // the saved branch becomes -1 below.
                                string qs = "select OID, Code, Name from Branch where Company = {0}  ";
                                using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format(qs, comp.OID)))
                                {
                                    if (q.Read())
                                        br = new NSBranch { OID = q.GetValueInt32(0).Value, Code = q.GetValueString(1), Name = q.GetValueString(2) };
                                }

                                (Application.Current.Properties["LPRMS"] as LoginParams).Company = comp.OID;
                                (Application.Current.Properties["LPRMS"] as LoginParams).Branch = br != null ? br.OID : -1;

                                Application.Current.Properties["ACMP"] = comp;
                                Application.Current.Properties["ABCH"] = br;

                                Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters((Application.Current.Properties["ACMP"] as NSCompany).OID);
                                Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();

                                // Persists the chosen company and branch through the platform
                                // `ILoginParameters` service.
                                DependencyService.Get<ILoginParameters>().SaveParameters(Application.Current.Properties["LPRMS"] as LoginParams);

                                if ((Application.Current.Properties["AMP"] as mpStartup).Detail is INSPage)
                                    ((Application.Current.Properties["AMP"] as mpStartup).Detail as INSPage).RefreshPage();
                            }
                        }
                        // These caches are reloaded on both company paths, so they reflect the
                        // freshly downloaded data.
                        Application.Current.Properties["BARTYPES"] = AppVALVIVIO.odService.GetBarcodeTypes();
                        Application.Current.Properties["LOADINGSLIP"] = AppVALVIVIO.odService.IsRecordExists("PendingDisp");
                        Application.Current.Properties["ROUTENOTIFI"] = AppVALVIVIO.odService.IsFieldNotificationforRouteList();
                        Application.Current.Properties["DLG"] = ConditionHelper.GetDiscountLevelGivens();
                        Application.Current.Properties["DL"] = ConditionHelper.GetDiscountLevels();
                        Application.Current.Properties["DLC"] = ConditionHelper.GetDiscountLevelCriterias();

                        Application.Current.Properties["HASPRCENTRY"] = ConditionHelper.HasPriceEntry();
                        Application.Current.Properties["PRDPRC"] = ConditionHelper.GetProductPrices();
                        Application.Current.Properties["PCUSG"] = ConditionHelper.GetProductCustomGroupItemsMem();

                        Application.Current.Properties["ADDFDTYPE"] = AppVALVIVIO.odService.GetAddGrpDataTypes();

                        Application.Current.Properties["PRMS"] = ParamHelper.GetParameterList();

                        Application.Current.Properties["TMMATGR"] = null; 

                        (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();
                        // The visible page is refreshed whether `Detail` is itself an `INSPage` or
                        // a `NavigationPage` whose current page is one.
                        if ((Application.Current.Properties["AMP"] as mpStartup).Detail is INSPage)
                            ((Application.Current.Properties["AMP"] as mpStartup).Detail as INSPage).RefreshPage();
                        else if ((Application.Current.Properties["AMP"] as mpStartup).Detail is NavigationPage && ((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage is INSPage)
                            (((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage as INSPage).RefreshPage();

                        // Closing the popup triggers `OnDisappearing`, which removes the event
                        // handler.
                        PopupNavigation.Instance.PopAsync(false);
                    });
                }
                else if (e.Data.Percentage == 4)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Builds a header line, then each error followed by CR LF; for example,
                        // errors "A" and "B" give the header, "\n", "A\r\n" and "B\r\n".
                        string aerr = Resx.AppLocalization.SYNC_ERROR + "\n";
                        if (e.Data.Errors != null)
                        {
                            for (int i=0; i < e.Data.Errors.Count; i++)
                            {
                                aerr += e.Data.Errors[i] + Convert.ToChar(13) + Convert.ToChar(10);
                            }

                        }
                        DisplayAlert(Resx.AppLocalization.LBL_WARN, aerr, Resx.AppLocalization.LBL_CLOSE);
                        DisplayAlert(Resx.AppLocalization.LBL_WARN, aerr, Resx.AppLocalization.LBL_CLOSE);

                        (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();
                        if ((Application.Current.Properties["AMP"] as mpStartup).Detail is INSPage)
                            ((Application.Current.Properties["AMP"] as mpStartup).Detail as INSPage).RefreshPage();
                        else if ((Application.Current.Properties["AMP"] as mpStartup).Detail is NavigationPage && ((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage is INSPage)
                            (((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage as INSPage).RefreshPage();
                        PopupNavigation.Instance.PopAsync(false);
                    });
                }
                else if (e.Data.Percentage == 5)
                {
                    // Status 5 closes the popup first, then asks the startup page to run its
                    // update notifier.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        PopupNavigation.Instance.PopAsync(false);
                        (Application.Current.Properties["AMP"] as mpStartup).CallUpdateNotifier();
                    });

                }
            }
        }
    }
}

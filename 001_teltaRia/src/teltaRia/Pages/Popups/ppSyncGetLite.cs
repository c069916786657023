/*
 * Runs the lighter `SyncGetLiteData` download behind a progress popup, with the same
 * subscribe-on-first-appearance and unsubscribe-on-disappearance handling as the full sync popup.
 * On success, the mode passed to the constructor decides the next step. Mode 1 reloads the stored
 * customer, opens the visit page and starts a visit, mode 2 clears the customer and opens the
 * price list report, and any other value only closes the popup. Status 4 closes all popups and
 * shows the errors. Status 5 closes the popup and starts the update notifier when the "AMP" page
 * is an `mpStartup`.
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
    public class ppSyncGetLite : PopupPage
    {
        ProgressBar bar;
        Label lbl;
        Label lblsub;
        private bool _isStarted = false;
        /// <summary>
        /// Overwritten by the constructor; only 1 and 2 trigger follow-up work after a successful
        /// sync.
        /// </summary>
        private int _successmode = -1;

        public ppSyncGetLite(int successmode)
        {
            _successmode = successmode;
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
        protected override async void OnAppearing()
        {
            (Application.Current.Properties["AMP"] as NSMasterPage).Detail.ForceLayout();
            this.ForceLayout();

            base.OnAppearing();
            if (!_isStarted)
            {
                // Guards against starting a second lite sync and adding a second handler when the
                // popup appears again.
                _isStarted = true;
                AppVALVIVIO.restServiceManager.OnNotify += RestServiceManager_OnNotify;
                this.ForceLayout();
                await AppVALVIVIO.restServiceManager.SyncGetLiteData();
            }
        }

        protected override void OnDisappearing()
        {
            // Removing the handler keeps later events from the shared manager away from this
            // closed popup.
            AppVALVIVIO.restServiceManager.OnNotify -= RestServiceManager_OnNotify;
            base.OnDisappearing();
        }

        async void RestServiceManager_OnNotify(object sender, RestServiceManager.NotifySyncEventArgs e)
        {
            if (!e.Data.IsNotifier)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lbl.Text = e.Data.Label;
                    lblsub.Text = e.Data.SubDesc;
                });
                // Progress events carry a 0 to 1 fraction for the bar, animated linearly over 250
                // ms.
                await bar.ProgressTo(e.Data.Percentage, 250, Easing.Linear);
            }
            else
            {
                if (e.Data.Percentage == 3)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(Resx.AppLocalization.LBL_INFO, Resx.AppLocalization.SYNC_COMPLETE, Resx.AppLocalization.LBL_CLOSE);

                        // The popup is closed before the mode-specific work, so the follow-up
                        // navigation happens with the popup gone.
                        PopupNavigation.Instance.PopAsync(false);

                        if (_successmode == 1)
                        {
                            // Re-reads the customer by the `OID` of the one already stored, so
                            // "CST" must hold an `NSCurrAcc` before the sync starts.
                            Application.Current.Properties["CST"] = AppVALVIVIO.odService.GetCurrAcc((Application.Current.Properties["CST"] as NSCurrAcc).OID);
                            // Replaces the whole main page with a navigation page that hosts the
                            // visit page.
                            Application.Current.MainPage = Core.Helpers.Styles.GenerateNavigationPage(new NavigationPage(new mpVisit()));
                            AppVALVIVIO.odService.StartVisit(Application.Current.Properties["CST"] as NSCurrAcc);
                            Application.Current.Properties["HASPRCENTRY"] = ConditionHelper.HasPriceEntry();
                            Application.Current.Properties["PRDPRC"] = ConditionHelper.GetProductPrices();
                        }
                        else if (_successmode == 2)
                        {
                            // Any exception from this extra pop is discarded, so the customer is
                            // still cleared and the report still opens.
                            try
                            {
                                PopupNavigation.Instance.PopAsync(false);
                            }
                            catch
                            {

                            }
                            Application.Current.Properties["CST"] = null;
                            (Application.Current.Properties["AMP"] as NSMasterPage).Detail.Navigation.PushAsync(new pgReportView(enumReport.PriceList));
                        }
                    });
                }
                else if (e.Data.Percentage == 4)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Closes every popup on the stack, not only this one, before the error
                        // alert is shown.
                        PopupNavigation.Instance.PopAllAsync(false);
                        // Each error is appended after the header, followed by CR LF.
                        string aerr = Resx.AppLocalization.SYNC_ERROR + "\n";
                        if (e.Data.Errors != null)
                        {
                            for (int i = 0; i < e.Data.Errors.Count; i++)
                            {
                                aerr += e.Data.Errors[i] + Convert.ToChar(13) + Convert.ToChar(10);
                            }

                        }
                        DisplayAlert(Resx.AppLocalization.LBL_WARN, aerr, Resx.AppLocalization.LBL_CLOSE);
                        try
                        {
                            PopupNavigation.Instance.PopAsync(false);
                        }
                        catch
                        {

                        }
                    });
                }
                else if (e.Data.Percentage == 5)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        PopupNavigation.Instance.PopAsync(false);
                        // The type check means the notifier is only called when "AMP" holds an
                        // `mpStartup`.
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

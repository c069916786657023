/*
 * Shows a modal progress popup while the shared rest service manager sends either only the logs or
 * all data, and closes itself when the sync reports that it has ended. The constructor builds a
 * fixed card that holds a spinner, a title, a subtitle and a progress bar. The first OnAppearing
 * subscribes to the manager's OnNotify event and starts the chosen send; _isStarted keeps a later
 * appearance from starting it again. Each notification either updates the labels and bar, or, when
 * it is flagged as a notifier, goes by its Percentage value to a completion, error or silent-close
 * path. OnDisappearing removes the subscription.
 */
using System;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Resx;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
namespace teltaRia.Pages.Popups
{
    public class ppSyncSend : PopupPage
    {
        private ProgressBar bar;

        private Label lbl;
        private Label lblsub;
        private bool _isStarted;
        /// <summary>
        /// Set at construction: true runs SyncSendLogs, false runs SyncSendData(false).
        /// </summary>
        private bool _onlylogs;

        public ppSyncSend(bool isOnlyLogs)
        {
            _onlylogs = isOnlyLogs;
            // Keeps a tap on the dimmed background from dismissing the popup while the send is
            // running.
            CloseWhenBackgroundIsClicked = false;
            lbl = new Label() { FontAttributes=FontAttributes.Bold};
            lblsub = new Label() { TextColor = Colors.DarkGray };
            bar = new ProgressBar()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 14
            };

            var frame = new StackLayout()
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
                                    new ActivityIndicator() {  HorizontalOptions=LayoutOptions.Center , IsRunning=true},
                                    lbl,
                                    lblsub,
                                    bar
                }
            };
            this.Content = frame;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            this.ForceLayout();
            if (!_isStarted)
            {
                _isStarted = true;
                // The handler is subscribed before the send starts, so the first notifications the
                // manager raises already reach this page.
                AppVALVIVIO.restServiceManager.OnNotify += RestServiceManager_OnNotify;
                this.ForceLayout();
                if (_onlylogs)
                    await AppVALVIVIO.restServiceManager.SyncSendLogs(); 
                else
                    await AppVALVIVIO.restServiceManager.SyncSendData(false);
            }
        }

        protected override void OnDisappearing()
        {
            AppVALVIVIO.restServiceManager.OnNotify -= RestServiceManager_OnNotify;
            base.OnDisappearing();
        }


        /// <summary>
        /// Notifications come in two kinds. Progress updates (IsNotifier false) carry label text, a
        /// subtitle and a bar position. Notifier events use Percentage as an outcome code rather
        /// than as a fraction.
        /// </summary>
        private async void RestServiceManager_OnNotify(object sender, Core.Data.RestServiceManager.NotifySyncEventArgs e)
        {
        

            if (!e.Data.IsNotifier)
            {
                // Label changes are posted to the main thread, because the handler runs on
                // whatever thread raises OnNotify.
                Device.BeginInvokeOnMainThread(() =>
                {
                    lbl.Text = e.Data.Label;
                    lblsub.Text = e.Data.SubDesc;
                });
                // Animates the bar to Percentage over 250 ms. ProgressBar progress is a fraction,
                // so 0.5 fills half the bar.
                await bar.ProgressTo(e.Data.Percentage, 250, Easing.Linear);

            }
            else
            {
                // Code 3.0 shows the completion alert, rebuilds the module items of the main page
                // stored under "AMP", refreshes its visible page and then closes the popup.
                if (e.Data.Percentage == 3.0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert(AppLocalization.LBL_INFO, AppLocalization.SYNC_COMPLETE, AppLocalization.LBL_CLOSE);
                        // The detail page is refreshed directly when it is an INSPage, or through
                        // its current page when the detail is a NavigationPage; any other detail
                        // is left unrefreshed.
                        if (Application.Current.Properties["AMP"] is mpStartup)
                        {
                            (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();
                            if ((Application.Current.Properties["AMP"] as mpStartup).Detail is mobileNSCoreLib.Paging.INSPage)
                                ((Application.Current.Properties["AMP"] as mpStartup).Detail as mobileNSCoreLib.Paging.INSPage).RefreshPage();
                            else if ((Application.Current.Properties["AMP"] as mpStartup).Detail is NavigationPage && ((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage is mobileNSCoreLib.Paging.INSPage)
                                (((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage as mobileNSCoreLib.Paging.INSPage).RefreshPage();

                        }
                        Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
                    });
                }
                else if (e.Data.Percentage == 4.0)
                {
                    // Code 4.0 runs the same refresh-and-close steps, but first lists every
                    // reported error under SYNC_ERROR.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        string errs = AppLocalization.SYNC_ERROR + "\n";
                        if (e.Data.Errors != null)
                        {
                            // Each error is followed by CR LF, so Errors ["A", "B"] gives
                            // SYNC_ERROR, a newline, then "A\r\nB\r\n".
                            for (int i = 0; i < e.Data.Errors.Count; i++)
                                errs += e.Data.Errors[i] + Convert.ToChar(13).ToString() + Convert.ToChar(10).ToString();

                        }
                        DisplayAlert(AppLocalization.LBL_WARN, errs, AppLocalization.LBL_CLOSE);

                        if (Application.Current.Properties["AMP"] is mpStartup)
                        {
                        (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();
                        if ((Application.Current.Properties["AMP"] as mpStartup).Detail is mobileNSCoreLib.Paging.INSPage)
                            ((Application.Current.Properties["AMP"] as mpStartup).Detail as mobileNSCoreLib.Paging.INSPage).RefreshPage();
                        else if ((Application.Current.Properties["AMP"] as mpStartup).Detail is NavigationPage && ((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage is mobileNSCoreLib.Paging.INSPage)
                            (((Application.Current.Properties["AMP"] as mpStartup).Detail as NavigationPage).CurrentPage as mobileNSCoreLib.Paging.INSPage).RefreshPage();
                        }

                        Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
                    });
                }
                else if (e.Data.Percentage == 6.0)
                {
                    // Code 6.0 closes the popup with no alert and no refresh. Notifier events with
                    // any other code are ignored.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
                    });
                }
            }
        }



    }
}

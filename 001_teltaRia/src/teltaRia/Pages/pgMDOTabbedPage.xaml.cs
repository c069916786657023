/*
 * Displays one mobile data object as a tabbed page and saves or deletes its data. The constructor
 * loads the object by ID from the shared service, attaches the master key and publishes it under
 * the "MDO" application property. It then builds one content page per Tab layout. SaveMDO checks
 * each tab's rules and, when the object asks for it, gets a GPS fix and may check the distance to
 * the customer. It then hands the same tab pages to the service, pops the page and may open a sync
 * popup. The pages list is filled by BuildPages and read by SaveMDO, so a save only sees tabs that
 * have already been added.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages
{
    /// <summary>
    /// Tabbed page whose children are one pgMDOContentPage per Tab layout of the loaded object.
    /// </summary>
    public class pgMDOTabbedPage : TabbedPage
    {
        /// <summary>
        /// Object loaded in the constructor; its master key, title, flags and layouts drive
        /// building, saving and deleting.
        /// </summary>
        npMDO mdo;

        /// <summary>
        /// Same content pages as the tab children, kept typed so SaveMDO can validate them and pass
        /// them to the service.
        /// </summary>
        List<pgMDOContentPage> pages = new List<pgMDOContentPage>();

        public pgMDOTabbedPage(int mdoID, string masterKey)
        {
            // The object comes straight from the service, and its MasterKey is overwritten with
            // the caller's value before any use.
            mdo = AppVALVIVIO.odService.GetMobileDataObject(mdoID);
            mdo.MasterKey = masterKey;
            // Stored in the shared properties so other code can reach the current object without a
            // reference to this page.
            Application.Current.Properties["MDO"] = mdo;
            Title = mdo.Title;
            // Not awaited because BuildPages is async void, so the constructor returns before any
            // tab exists.
            BuildPages();
        }

        private async void BuildPages()
        {

            // ConfigureAwait(false) lets the rest run off the UI thread, which is why the tab
            // creation below is queued with BeginInvokeOnMainThread.
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            using (var dlg = Acr.UserDialogs.UserDialogs.Instance.Loading(cancelText: null, onCancel: null, maskType: null, show: true))
            {
                dlg.Title = Resx.AppLocalization.LBL_LOADING;
                dlg.Show();
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Layouts are scanned in order, so tabs appear in layout order and any layout
                    // that is not a Tab type is skipped.
                    for (int i = 0; i < mdo.Layouts.Count; i++)
                    {
                        if (mdo.Layouts[i].Type == enumMobileObjectViewLayoutObjectType.Tab)
                        {
                            var p = new pgMDOContentPage(mdo.Layouts[i]);
                            pages.Add(p);
                            Children.Add(p);
                        }
                    }
                });
            }

        }

        /// <summary>
        /// Runs as async void, so callers cannot await it; any error inside the try ends up as a
        /// warning notification.
        /// </summary>
        public async void SaveMDO()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            try
            {
                // Each page reports its own rule problems; the loop stops at the first page with
                // an issue, and the save is then skipped with no further message from here.
                bool _hasIssue = false;
                foreach (var p in pages)
                {
                    _hasIssue = p.HasAnyIssueForTheRules();
                    if (_hasIssue) break;
                }
                if (!_hasIssue)
                {
                    // When GPS is required, every failure path below notifies the user and returns
                    // before anything is saved.
                    if (mdo.GPSRequiredOnSave)
                    {
                        if (CrossGeolocator.Current.IsGeolocationEnabled && CrossGeolocator.Current.IsGeolocationAvailable)
                        {
                            using (var dlg = Acr.UserDialogs.UserDialogs.Instance.Loading(cancelText: null, onCancel: null, maskType: null, show: true))
                            {
                                dlg.Title = Resx.AppLocalization.MSG_GETTINGLOCATIONWAIT;
                                dlg.Show();
                                // Medium accuracy with a 10 second timeout.
                                var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
                                var cts = new CancellationTokenSource();
                                var location = await Geolocation.GetLocationAsync(request, cts.Token);
                                if (location != null)
                                {
                                    // The position is stored in the properties before the mock
                                    // check, so it stays set even when the save is refused.
                                    Application.Current.Properties["GPS"] = new Position() { Longitude = location.Longitude, Latitude = location.Latitude };
                                    if (location.IsFromMockProvider)
                                    {
                                        (Application.Current as NSApplication).OnNotify(new NSNotify() { Data = "KONUM BİLGİSİ DOĞRULANAMIYOR!", Type = enumNotifyType.ERROR });
                                        return;
                                    }
                                    else
                                    {
                                        // A latitude of exactly zero is treated the same as
                                        // getting no location.
                                        if (location.Latitude == 0)
                                        {
                                            (Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Data = Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED, Type = enumNotifyType.WARNING });
                                            return;
                                        }
                                        else
                                        {
                                            // The customer distance check runs only for objects
                                            // whose title contains "!!", and uses the customer
                                            // stored under "CST".
                                            if (mdo.Title.Contains("!!"))
                                            {
                                                var _cst = Application.Current.Properties["CST"] as NSCurrAcc;
                                                if (_cst.Latitude == null)
                                                {
                                                    Device.BeginInvokeOnMainThread(async () =>
                                                    {
                                                        await pages[0].DisplayAlert(Resx.AppLocalization.LBL_WARN, string.Format(Resx.AppLocalization.WARN_NEEDLOCATIONCUSTOMER), Resx.AppLocalization.LBL_CLOSE);
                                                    });
                                                    return;
                                                }
                                                // The value from GetDistance is multiplied by 1000
                                                // before the comparison. For example, a result of
                                                // 0.25 gives 250, and with a parameter of 200 the
                                                // check fails and the save stops.
                                                double _meters = LocationHelper.GetDistance((double)_cst.Latitude, (double)_cst.Longitude, location.Latitude, location.Longitude, 'M') * 1000;
                                                double _pmeter = ParamHelper.GetIntParameterValue("P0662");
                                                // The sign is dropped so only the size of the
                                                // distance is compared with the limit.
                                                if (_meters < 0)
                                                    _meters *= -1;
                                                if (_meters > _pmeter)
                                                {
                                                    Device.BeginInvokeOnMainThread(async () =>
                                                    {
                                                        await DisplayAlert(Resx.AppLocalization.LBL_WARN, string.Format(Resx.AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, Math.Round(_meters,2), Math.Round(_pmeter,2)), Resx.AppLocalization.LBL_CLOSE);
                                                    });
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                    
                                }
                                else
                                {
                                    (Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Data = Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED, Type = enumNotifyType.WARNING });
                                    return;
                                }
                            }

                        }
                        else
                        {

                            (Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Data = Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED, Type = enumNotifyType.WARNING });
                            return;
                        }
                    }
                    // Reached either when GPS is not required or when every location check above
                    // passed.
                    using (var dlg = Acr.UserDialogs.UserDialogs.Instance.Loading(cancelText: null, onCancel: null, maskType: null, show: true))
                    {
                        dlg.Title = Resx.AppLocalization.LBL_LOADING;
                        dlg.Show();
                        // A customer is passed only when the object type is not the enum default;
                        // otherwise null is sent.
                        AppVALVIVIO.odService.SaveMDO(mdo.OID, mdo.MasterKey, pages, mdo.Type == default(enumMDOType) ? null : Application.Current.Properties["CST"] as NSCurrAcc);
                        (Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Data = Resx.AppLocalization.MSG_SAVINGCOMPLETE, Type = enumNotifyType.INFO });
                        Device.BeginInvokeOnMainThread(() => { Navigation.PopAsync(); });
                    }
                    // The sync popup opens only when the object asks for a data sync and the REST
                    // service reports it is available.
                    if (mdo.DoDataSync)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                            {
                                Rg.Plugins.Popup.Extensions.NavigationExtension.PushPopupAsync(Navigation, new ppSyncAll(false), false);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                (Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Data = e.Message, Type = enumNotifyType.WARNING });
            }
        }


        /// <summary>
        /// Deletes all stored data for this object's master key, then notifies the user and leaves
        /// the page; on failure the exception message is shown as a warning.
        /// </summary>
        public void DeleteMDO()
        {
            try
            {
                AppVALVIVIO.odService.DeleteMDOData(mdo.MasterKey);
                (Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Data = Resx.AppLocalization.MSG_COMPLETE, Type = enumNotifyType.INFO });
                Navigation.PopAsync();
            }
            catch (Exception e)
            {
                (Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Data = e.Message, Type = enumNotifyType.WARNING });
            }
        }
    }
}

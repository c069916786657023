/*
 * Shows a slide-up bottom menu of action buttons for one customer account. From it the user can
 * start or continue a visit, open the visit read-only, record a skip reason, delete a negative-OID
 * account, call the account, or close the menu. The public fields currAcc, workOrder and
 * IsDispatchVisit are assigned from outside, and Prepare reads them to set button visibility, the
 * start button's caption and the phone numbers that the call button dials. The start button's
 * command runs location, system-time and unfinished-visit checks, each switched on by a numbered
 * application parameter, and then calls GotoVisit. GotoVisit puts the account and its related
 * lists into Application.Current.Properties under fixed keys and either replaces the main page
 * with the visit page or opens a sync popup, so later screens depend on those keys being filled
 * here.
 */
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Core.Utils;
using teltaRia.Pages.Popups;
using Rg.Plugins.Popup.Extensions;
using SlideOverKit;
using System;
using System.Linq;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;
using Geo = Xamarin.Essentials;

namespace teltaRia.Pages
{
    public class cwVisitChoose : SlideMenuView
    {
        //ctor
        public cwVisitChoose(INSPage pagex)
        {
            _pagex = pagex;

            try
            {
                // The menu is 45 percent of the main page height; for example, an 800-unit page
                // gives 360. On iOS a result under 200 is raised to 200, so a 400-unit page gets
                // 200 instead of 180.
                HeightRequest = Application.Current.MainPage.Height * 45 / 100;
                if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
                {
                    if (HeightRequest < 200)
                        HeightRequest = 200;
                }

                IsFullScreen = true;
                MenuOrientations = MenuOrientation.BottomToTop;
                BackgroundColor = Color.Transparent;
                // The int overload takes alpha on a 0 to 255 scale, so 90 gives a partly
                // transparent black layer behind the menu.
                BackgroundViewColor = Color.FromRgba(0, 0, 0, 90);

                var gr_itm = new Grid()
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.Center,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto},
                        new RowDefinition { Height = GridLength.Auto},
                        new RowDefinition { Height = GridLength.Auto},
                        new RowDefinition { Height = GridLength.Auto},
                        new RowDefinition { Height = GridLength.Auto},
                        new RowDefinition { Height = GridLength.Auto},
                        new RowDefinition { Height = GridLength.Auto}
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1,GridUnitType.Star)},
                        new ColumnDefinition { Width = new GridLength(6,GridUnitType.Star)},
                        new ColumnDefinition { Width = new GridLength(1,GridUnitType.Star)}
                    }
                };

                btnKeepvisit = new VALVIVIOButton()
                {

                    TextColor = Color.White,
                    BackgroundColor = colorButtonBack,
                    Text = Resx.AppLocalization.BTN_STARTVISIT.ToUpper(),
                    Command = new Command(async () =>
                    {
                        // The OID is captured before any checks because currAcc is overwritten
                        // later (by GotoVisit and after EndVisitUnknown). _tcc keeps the account
                        // the user tapped so it can be read again once the open visit is closed.
                        int _tcc = currAcc.OID;
                        // When the location-service check fails, nothing else in this command
                        // runs.
                        if (AppVALVIVIO.CheckLocationServiceEnabled(_pagex as ContentPage))
                        {
                            // The distance gate applies only to accounts with OID above -1 and
                            // only when P0661 is on. Other accounts go straight to the system-time
                            // check.
                            if (currAcc.OID > -1 && ParamHelper.GetBoolParameterValue("P0661"))
                            {
                                bool bsearch = true;
                                // An unfinished visit for this account (and work order, if any)
                                // turns the distance check off, so continuing a visit is never
                                // blocked by position.
                                if (AppVALVIVIO.odService.CheckUncompleteVisitExists(currAcc.OID, workOrder != null ? workOrder.OID : null))
                                {
                                    bsearch = false;
                                }
                                else
                                {
                                    // P0664 narrows the check to accounts in the route, and P0663
                                    // then drops accounts that already have a visit today. Both
                                    // must leave bsearch true for the distance to be measured.
                                    if (ParamHelper.GetBoolParameterValue("P0664"))
                                        bsearch = AppVALVIVIO.odService.IsCurrAccInRoute(currAcc.OID);

                                    if (bsearch && ParamHelper.GetBoolParameterValue("P0663"))
                                        bsearch = !AppVALVIVIO.odService.IsCurrAccHasVisitToday(currAcc.OID);
                                }

                                // Accounts without stored latitude and longitude are never
                                // distance-checked, even when bsearch is true.
                                if (bsearch && currAcc.Latitude != null && currAcc.Longitude != null)
                                {

                                    // The using block closes the loading dialog on every exit from
                                    // it, including the early returns below.
                                    using (var prgb = UserDialogs.Instance.Loading(null, null, null, true))
                                    {
                                        prgb.Title = Resx.AppLocalization.MSG_GETTINGLOCATIONWAIT;
                                        prgb.Show();

                                        // Medium accuracy with a 10-second timeout. The token
                                        // source is stored on the host route-list page, so that
                                        // page can cancel the request while it is pending.
                                        var request = new Geo.GeolocationRequest(Geo.GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
                                        (_pagex as pgRouteList).cts = new CancellationTokenSource();
                                        Geo.Location location = null;
                                        // Any failure, whether a timeout, cancellation or
                                        // permission error, becomes a null location and so takes
                                        // the not-retrieved warning path below.
                                        try
                                        {
                                            location = await Geolocation.GetLocationAsync(request, (_pagex as pgRouteList).cts.Token);
                                        }
                                        catch (Exception)
                                        {
                                            location = null;
                                        }
                                        if (location != null)
                                        {
                                            // A fix reported as coming from a mock provider stops
                                            // the visit with a fixed warning text, and no system
                                            // log entry is written.
                                            if (location.IsFromMockProvider)
                                            {
                                                (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "KONUM BİLGİSİ DOĞRULANAMIYOR!" });
                                                return;
                                            }

                                            // The last real fix is shared with other screens under
                                            // the "GPS" key, as a Plugin.Geolocator Position.
                                            Application.Current.Properties["GPS"] = new Plugin.Geolocator.Abstractions.Position() { Latitude = location.Latitude, Longitude = location.Longitude };

                                            // GetDistance is called with the 'M' flag and its
                                            // result is multiplied by 1000, then compared with the
                                            // P0662 integer. For example, a result of 0.25 gives
                                            // 250, which exceeds a tolerance of 200 and blocks the
                                            // visit.
                                            var distance = LocationHelper.GetDistance((double)currAcc.Latitude, (double)currAcc.Longitude, location.Latitude, location.Longitude, 'M') * 1000;
                                            double toleranceLimit = ParamHelper.GetIntParameterValue("P0662");
                                            // The value is made non-negative before the
                                            // comparison, so only its magnitude is tested against
                                            // the tolerance.
                                            if (distance < 0)
                                                distance = distance * -1;

                                            if (distance > toleranceLimit)
                                            {
                                                // The log stores the unrounded distance, while the
                                                // alert shows both values rounded to two decimals.
                                                // The visit does not start in either case.
                                                AppVALVIVIO.odService.AddSystemLog(enumLogType.KeepVisitProcess, default(ODataService.enumMNo), currAcc.OID, $"KeepVisit() => {string.Format(Resx.AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, distance, toleranceLimit)}", null, null);
                                                await (_pagex as Page).DisplayAlert(Resx.AppLocalization.LBL_WARN, string.Format(Resx.AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, Math.Round(distance, 2), Math.Round(toleranceLimit, 2)), Resx.AppLocalization.LBL_CLOSE);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            // No location was obtained, so the attempt is logged
                                            // under the account's OID and the user sees a warning
                                            // instead of the visit.
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.KeepVisitProcess, default(ODataService.enumMNo), currAcc.OID, $"KeepVisit() => {Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED}", null, null);
                                            (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED });
                                            return;
                                        }
                                    }
                                }
                            }

                            // Every path that can reach GotoVisit passes this system-time check; a
                            // failure only posts a fixed warning text.
                            if (AppVALVIVIO.CheckSystemDateTimeCorrection(_pagex as ContentPage))
                            {
                                // A true result means an open visit exists that must be ended
                                // before this account's visit begins. A false result goes straight
                                // to the visit.
                                if (AppVALVIVIO.odService.IsAvailableVisitExists(this.currAcc))
                                {
                                    // This is the account that owns the unfinished visit. When it
                                    // is null, all the blocking checks below are skipped and the
                                    // user gets only the generic question.
                                    NSCurrAcc uvCurrAcc = AppVALVIVIO.odService.GetUncompleteVisitCurrAcc();

                                    if (uvCurrAcc != null)
                                    {
                                        // P2470 holds an SQL query template. Backticks become
                                        // single quotes and the placeholder tokens are replaced
                                        // exactly as spelled here, so the template must use the
                                        // same spelling. An empty parameter skips the query.
                                        var qry = ParamHelper.GetStringParameterValue("P2470");
                                        if (!string.IsNullOrEmpty(qry))
                                        {
                                            NSUser _user = Application.Current.Properties["USR"] as NSUser;
                                            qry = qry.Replace("`", "'").Replace("#USERID#", _user.OId.ToString()).Replace("#USERNAME", _user.UserName)
                                                .Replace("#COMPANYID", (Application.Current.Properties["ACMP"] as NSCompany).OID.ToString())
                                                .Replace("#BRANCHID", (Application.Current.Properties["ABCH"] as NSBranch).OID.ToString())
                                                .Replace("#CURRACCID#", uvCurrAcc.OID.ToString())
                                                .Replace("#CURRACCCODE#", uvCurrAcc.Code).Replace("#CURRACCCODE1#", uvCurrAcc.CustomCode1).Replace("#CURRACCCODE2#", uvCurrAcc.CustomCode2)
                                                .Replace("#CURRACCCODE3#", uvCurrAcc.CustomCode3).Replace("#CURRACCCODE4#", uvCurrAcc.CustomCode4);
                                            using (var rdr = AppVALVIVIO.dbService.database.CreateQuery(qry))
                                            {
                                                // Only the first row is read. A 0 in column 0 blocks
                                                // the visit and shows column 1's text with the
                                                // unfinished account's code and name; no row, or any
                                                // other value, lets the checks continue.
                                                if (rdr.Read())
                                                    if (rdr.GetValueInt32(0) == 0)
                                                    {
                                                        await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN.ToUpper(), $"{rdr.GetValueString(1)} {uvCurrAcc.Code}-{uvCurrAcc.Name} ", Resx.AppLocalization.BTN_CONTINUE);
                                                        return;
                                                    }
                                            }
                                        }

                                        // The skip reason is fetched before the mandatory checks,
                                        // but it is only used by the route check further down.
                                        npIDName rsnuv = AppVALVIVIO.odService.GetVisitSkipReason(uvCurrAcc.OID);
                                        // When GPS is mandatory at visit end and the unfinished
                                        // account has no location, the open visit cannot be closed
                                        // from here.
                                        if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_GPSISMANDATORYFORVISITEND) && uvCurrAcc.GetLocation() == null)
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.KeepVisitProcess, ODataService.enumMNo.BO_VISIT, uvCurrAcc.OID, Resx.AppLocalization.WARN_NEEDLOCATIONCUSTOMER, null, null);
                                            await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN.ToUpper(), ((Resx.AppLocalization.WARN_NEEDLOCATIONCUSTOMER + uvCurrAcc.Code) + "-" + uvCurrAcc.Name) + " ", Resx.AppLocalization.BTN_CONTINUE);
                                            return;
                                        }

                                        // Surveys, tasks and MDO records are checked in that
                                        // order. The first one still outstanding logs, alerts and
                                        // returns, so only one warning appears per tap.
                                        if (AppVALVIVIO.odService.HasAvailableMandatorySurvey(uvCurrAcc))
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.KeepVisitProcess, ODataService.enumMNo.BO_VISIT, uvCurrAcc.OID, Resx.AppLocalization.WARN_MANDATORYSURVEYS + " (r)", null, null);
                                            await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN, $"{Resx.AppLocalization.WARN_MANDATORYSURVEYS}\r\n{ uvCurrAcc.Name}", Resx.AppLocalization.LBL_CLOSE);
                                            return;
                                        }

                                        if (AppVALVIVIO.odService.HasAvailableMandatoryTask(uvCurrAcc))
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.KeepVisitProcess, ODataService.enumMNo.BO_VISIT, uvCurrAcc.OID, Resx.AppLocalization.WARN_MANDATORYTASKS + " (r)", null, null);
                                            await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN, $"{Resx.AppLocalization.WARN_MANDATORYTASKS}\r\n{ uvCurrAcc.Name}", Resx.AppLocalization.LBL_CLOSE);
                                            return;
                                        }

                                        if (AppVALVIVIO.odService.HasAvailableMandatoryMDO(uvCurrAcc))
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.KeepVisitProcess, ODataService.enumMNo.BO_VISIT, uvCurrAcc.OID, Resx.AppLocalization.WARN_MANDATORYMDOS, null, null);
                                            await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN.ToUpper(), $"{ uvCurrAcc.Code}-{ uvCurrAcc.Name} {Resx.AppLocalization.WARN_MANDATORYMDOS}", Resx.AppLocalization.LBL_CLOSE);
                                            return;
                                        }
                                        // With no skip reason, or a reason whose name contains
                                        // '@', the unfinished account gets the same route and
                                        // today's-visit test as the distance gate above, this time
                                        // switched on by P0670.
                                        if (rsnuv == null || (rsnuv != null && rsnuv.Name.Contains("@")))
                                        {
                                            if (uvCurrAcc.OID > -1 && ParamHelper.GetBoolParameterValue("P0670"))
                                            {
                                                bool bsearch = true;
                                                if (ParamHelper.GetBoolParameterValue("P0664"))
                                                    bsearch = AppVALVIVIO.odService.IsCurrAccInRoute(uvCurrAcc.OID);
                                                if (bsearch && ParamHelper.GetBoolParameterValue("P0663"))
                                                    bsearch = !AppVALVIVIO.odService.IsCurrAccHasVisitToday(uvCurrAcc.OID);

                                                // If the unfinished account still qualifies, the
                                                // user is told with a fixed warning text to open and
                                                // end that visit, and the new visit does not start.
                                                if (bsearch)
                                                {
                                                    await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN.ToUpper(), ((uvCurrAcc.Code + "-" + uvCurrAcc.Name) + " Ziyaret sonunda konum alınmamış! Lütfen ziyaret başlatıp ziyareti sonlandırın!"), Resx.AppLocalization.LBL_CLOSE);
                                                    return;
                                                }
                                            }
                                        }
                                    }


                                    if (uvCurrAcc != null)
                                    {
                                        // Cancelling here leaves the unfinished visit open and
                                        // stops. Continuing closes it with EndVisitUnknown, then
                                        // reloads the tapped account by _tcc into both currAcc and
                                        // the "CST" property before opening the visit.
                                        if (!await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.ASK_UNFINISHEDVISITEXISTS + " " + uvCurrAcc.Name, Resx.AppLocalization.BTN_CONTINUE, Resx.AppLocalization.BTN_CANCEL))
                                            return;

                                        AppVALVIVIO.odService.EndVisitUnknown();

                                        currAcc = AppVALVIVIO.odService.GetCurrAcc(_tcc);
                                        Application.Current.Properties["CST"] = AppVALVIVIO.odService.GetCurrAcc(_tcc);

                                        GotoVisit(currAcc.OID, isReadOnly: false);
                                    }
                                    else
                                    {
                                        // With no account for the unfinished visit, the question
                                        // is asked without a name. currAcc is not reloaded on this
                                        // path.
                                        if (!await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.ASK_UNFINISHEDVISITEXISTS, Resx.AppLocalization.BTN_CONTINUE, Resx.AppLocalization.BTN_CANCEL))
                                            return;

                                        AppVALVIVIO.odService.EndVisitUnknown();
                                        GotoVisit(currAcc.OID, isReadOnly: false);
                                    }
                                }
                                else
                                {
                                    // There is no open visit, so the tapped account's visit opens
                                    // for editing at once.
                                    GotoVisit(currAcc.OID, isReadOnly: false);
                                }
                            }
                            else
                            {
                                // The system-time check failed, so the user only gets a fixed
                                // warning text and the visit does not start.
                                _pagex.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Sistem saati doğrulaması yapılamadı!" });
                            }
                        }
                    })
                };

                btnSkip = new VALVIVIOButton()
                {
                    TextColor = Color.White,
                    BackgroundColor = colorButtonBack,
                    Text = Resx.AppLocalization.LBL_SKIPREASON.ToUpper(),
                    IsVisible = false,
                    Command = new Command(async () =>
                    {
                        // When P0948 is on, a skip reason is only allowed if a RouteDef row exists
                        // for today's date (yyyy-MM-dd) and this account. GotoVisit uses the same
                        // rule for editable visits.
                        if (ParamHelper.GetBoolParameterValue("P0948") && !AppVALVIVIO.odService.IsRecordExists("RouteDef", $" RDate = '{string.Format("{0:yyyy-MM-dd}", DateTime.Today)}' and CurrAcc = {this.currAcc.OID}"))
                        {
                            _pagex.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.OUTOFFROUTENOTALLOWD });
                            return;
                        }

                        (_pagex as pgRouteList)._fromvisit = true;
                        // The skip-reason page reads its account, its start time and read-only
                        // mode "Y" from these shared keys, so they must be set before the push.
                        Application.Current.Properties["CST"] = AppVALVIVIO.odService.GetCurrAcc(this.currAcc.OID);
                        Application.Current.Properties["VDS"] = DateTime.Now;
                        Application.Current.Properties["VDSRD"] = "Y";
                        await (_pagex as ContentPage).Navigation.PushAsync(new pgSkipReason(false, null));
                    })
                };

                btnDelete = new VALVIVIOButton()
                {
                    TextColor = Color.White,
                    BackgroundColor = Color.FromHex("#EF5350"),
                    Text = Resx.AppLocalization.BTN_DELETE.ToUpper(),
                    IsVisible = false,
                    Command = new Command(async () =>
                    {
                        // The delete button is only visible for negative OIDs (see Prepare). It
                        // acts only after a yes answer; on success the host page refreshes, and on
                        // an exception only the message is shown.
                        if (await (_pagex as ContentPage).DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.MSG_ASKDELETERECORD, Resx.AppLocalization.BTN_YES, Resx.AppLocalization.BTN_CANCEL))
                        {
                            try
                            {
                                AppVALVIVIO.odService.DeleteNewPoint(currAcc.OID);
                                _pagex.OnNotify(new NSNotify() { Type = enumNotifyType.Normal, Data = Resx.AppLocalization.MSG_COMPLETE });
                                _pagex.RefreshPage();
                            }
                            catch (Exception exc)
                            {
                                _pagex.OnNotify(new NSNotify() { Type = enumNotifyType.Exception, Data = exc.Message });
                            }
                        }
                    })
                };

                btnCall = new VALVIVIOButton()
                {
                    TextColor = Color.Black,
                    BackgroundColor = Color.FromHex("#FFCC80"),
                    Text = Resx.AppLocalization.LBL_CALL.ToUpper(),
                    IsVisible = false,
                    Command = new Command(() =>
                    {
                        // With a second number, an action sheet offers both numbers; otherwise the
                        // single number is dialled directly. Each action reads its field when
                        // tapped, not when the sheet is built.
                        if (!string.IsNullOrEmpty(this.phoneNumber2))
                        {
                            var actionConfig = new ActionSheetConfig();
                            actionConfig.SetTitle(null);
                            actionConfig.SetCancel(Resx.AppLocalization.BTN_CANCEL.ToUpper());
                            actionConfig.Add(this.phoneNumber, () =>
                            {
                                var _phoneCall = this.phoneNumber;
                                // A leading zero is added when the number lacks one; for example,
                                // "123" is dialled as "0123" and "0123" stays unchanged.
                                if (_phoneCall[0] != '0')
                                    _phoneCall = "0" + _phoneCall;
                                DependencyService.Get<IPhoneDialer>().Dial(_phoneCall);
                            });
                            actionConfig.Add(this.phoneNumber2, () =>
                            {
                                var _phoneCall = this.phoneNumber2;
                                if (_phoneCall[0] != '0')
                                    _phoneCall = "0" + _phoneCall;
                                DependencyService.Get<IPhoneDialer>().Dial(_phoneCall);
                            });

                            UserDialogs.Instance.ActionSheet(actionConfig);
                        }
                        else
                        {
                            var _phoneCall = this.phoneNumber;
                            if (_phoneCall[0] != '0')
                                _phoneCall = "0" + _phoneCall;
                            DependencyService.Get<IPhoneDialer>().Dial(_phoneCall);
                        }
                    })
                };

                // Row 0 is left empty and i moves up after each placed button, so the buttons fill
                // rows without gaps whichever branch runs. At most six buttons use rows 1 to 6 of
                // the seven Auto rows.
                int i = 1;
                gr_itm.Children.Add(btnKeepvisit, 1, i); i++;
                // The info-reports button opens the same visit flow with isReadOnly true. That
                // skips the route check and StartVisit in GotoVisit.
                if (this.workOrder == null)
                {
                    gr_itm.Children.Add(new VALVIVIOButton()
                    {
                        TextColor = Color.White,
                        BackgroundColor = colorButtonBack,
                        Text = Resx.AppLocalization.BTN_INFOREPORTS.ToUpper(),
                        Command = new Command(() =>
                        {
                            this.GotoVisit(currAcc.OID, isReadOnly: true);
                        })
                    }, 1, i); i++;
                    gr_itm.Children.Add(btnSkip, 1, i); i++;
                }

                gr_itm.Children.Add(btnDelete, 1, i); i++;
                gr_itm.Children.Add(btnCall, 1, i); i++;


                // Cancel only hides the menu, through the host page's HideMenuAction; when that
                // action is null, nothing happens.
                gr_itm.Children.Add(new VALVIVIOButton()
                {
                    TextColor = Color.White,
                    BackgroundColor = Color.FromHex("#0091EA"),
                    Text = Resx.AppLocalization.BTN_CANCEL.ToUpper(),
                    Command = new Command(() =>
                    {
                        (pagex as IMenuContainerPage).HideMenuAction?.Invoke();
                    })
                }, 1, i); i++;

                var grdmain = new StackLayout()
                {
                    BackgroundColor = Color.FromHex("#E0E0E0"),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 2,
                    Children =
                    {
                        gr_itm
                    }
                };

                // Any exception thrown while building the menu is reported as a notification and
                // does not propagate to the caller.
                Content = grdmain;
            }
            catch (Exception exc)
            {
                (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Exception, Data = exc.Message });
            }
        }

        /// <summary>
        /// The shared green background used by the start, info-report and skip buttons.
        /// </summary>
        public Color colorButtonBack = Color.FromHex("#1FA582");
        /// <summary>
        /// The selected account. Prepare, the button commands and GotoVisit all read it, and
        /// GotoVisit and the start command replace it with freshly loaded copies.
        /// </summary>
        public NSCurrAcc currAcc;
        /// <summary>
        /// Optional work order. When set, it supplies the first phone number, filters the
        /// unfinished-visit lookups and becomes the visit ID in GotoVisit.
        /// </summary>
        public NSWorkOrder workOrder;
        /// <summary>
        /// When true, GotoVisit can require pending dispatches before opening the visit (see
        /// P0710).
        /// </summary>
        public bool IsDispatchVisit = false;
        private VALVIVIOButton btnSkip;
        private VALVIVIOButton btnDelete;
        private VALVIVIOButton btnKeepvisit;
        private VALVIVIOButton btnCall;
        /// <summary>
        /// Filled only by Prepare. The call button is shown only when phoneNumber is non-empty, and
        /// phoneNumber2 decides whether a choice sheet appears.
        /// </summary>
        string phoneNumber;
        string phoneNumber2;
        /// <summary>
        /// The host page. It is cast to ContentPage, Page, pgRouteList or IMenuContainerPage
        /// depending on the command, so the host must be all of these for every button to work.
        /// </summary>
        private INSPage _pagex;
        //methods
        public void Prepare()
        {
            if (currAcc != null)
            {
                // Positive OIDs show the skip button and negative OIDs show delete. An OID of 0
                // shows neither.
                btnSkip.IsVisible = currAcc.OID > 0;
                btnDelete.IsVisible = currAcc.OID < 0;

                // The caption shows whether tapping the button will continue an unfinished visit
                // or start a new one.
                if (AppVALVIVIO.odService.CheckUncompleteVisitExists(currAcc.OID, this.workOrder != null ? this.workOrder.OID : null))
                    this.btnKeepvisit.Text = Resx.AppLocalization.BTN_CONTINUEVISIT.ToUpper();
                else
                    this.btnKeepvisit.Text = Resx.AppLocalization.BTN_STARTVISIT.ToUpper();

                // Both numbers are cleared on every call so numbers from a previously shown
                // account do not carry over.
                this.phoneNumber = null;
                this.phoneNumber2 = null;
                // With a work order, its phone comes first and the account's phone is second.
                // Without one, the account's two phones are used in order. If the work order has
                // no phone, only the account's main phone is used and phoneNumber2 stays null.
                if (this.workOrder != null)
                {
                    if (!string.IsNullOrEmpty(this.workOrder.PhoneNumber))
                    {
                        this.phoneNumber = this.workOrder.PhoneNumber;
                        if (!string.IsNullOrEmpty(this.currAcc.PhoneNumber))
                            this.phoneNumber2 = this.currAcc.PhoneNumber;
                    }
                    else if (!string.IsNullOrEmpty(this.currAcc.PhoneNumber))
                        this.phoneNumber = this.currAcc.PhoneNumber;
                }
                else if (!string.IsNullOrEmpty(this.currAcc.PhoneNumber))
                {
                    this.phoneNumber = this.currAcc.PhoneNumber;

                    if (!string.IsNullOrEmpty(this.currAcc.PhoneNumber2))
                        this.phoneNumber2 = this.currAcc.PhoneNumber2;
                }

                this.btnCall.IsVisible = !string.IsNullOrEmpty(this.phoneNumber);
            }
        }

        public void GotoVisit(int OID, bool isReadOnly)
        {
            // Editable visits honour the P0948 today's-route rule; read-only visits never do.
            if (!isReadOnly && ParamHelper.GetBoolParameterValue("P0948") && !AppVALVIVIO.odService.IsRecordExists("RouteDef", $" RDate = '{string.Format("{0:yyyy-MM-dd}", DateTime.Today)}' and CurrAcc = {OID}"))
            {
                _pagex.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.OUTOFFROUTENOTALLOWD });
                return;
            }

            // The account is reloaded so later steps use stored data rather than the copy assigned
            // from outside.
            currAcc = AppVALVIVIO.odService.GetCurrAcc(OID);

            // With P3160 on, the shared "ABCH" branch object gets this account's branch OID, which
            // changes the branch every later reader of that key sees.
            if (ParamHelper.GetBoolParameterValue("P3160"))
            {
                (Application.Current.Properties["ABCH"] as NSBranch).OID = AppVALVIVIO.odService.GetCurrAccBranch(OID);
            }

            // The visit page reads the account, work order, start time and read-only flag ("Y" or
            // "N") from these keys.
            Application.Current.Properties["CST"] = AppVALVIVIO.odService.GetCurrAcc(OID);
            Application.Current.Properties["WST"] = this.workOrder;
            Application.Current.Properties["VDS"] = DateTime.Now;
            Application.Current.Properties["VDSRD"] = isReadOnly ? "Y" : "N";

            // Listing OIDs for types 0 to 4 are stored under separate keys, one key per type.
            Application.Current.Properties["CurrAccInPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(this.currAcc, 0);
            Application.Current.Properties["CurrAccOutPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(this.currAcc, 1);
            Application.Current.Properties["CurrAccAppePrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(this.currAcc, 2);
            Application.Current.Properties["CurrAccCatPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(this.currAcc, 3);
            Application.Current.Properties["CurrAccMandPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(this.currAcc, 4);

            // The visit ID comes from the work order's OID when there is one. Otherwise it is the
            // activity ID of an existing visit, or null when GetExistingVisitID returns null.
            if (this.workOrder != null) AppVALVIVIO.VisitID = new Guid(this.workOrder.OID);
            else AppVALVIVIO.VisitID = AppVALVIVIO.odService.GetExistingVisitID(OID)?.ActivityID;


            // Cleared on every call so dispatches from an earlier visit never reach this one.
            Application.Current.Properties["PNDSP"] = null;
            if (this.IsDispatchVisit)
            {
                // For dispatch visits with P0710 set to "02" or "03", at least one pending
                // dispatch is required. With none, a fixed warning text is shown and navigation
                // stops, although the properties above have already been changed.
                if (ParamHelper.GetStringParameterValue("P0710") == "02" || ParamHelper.GetStringParameterValue("P0710") == "03")
                {
                    var pnds = AppVALVIVIO.odService.GetPendingDispatches(this.currAcc.OID);
                    if (pnds.Count > 0)
                    {
                        Application.Current.Properties["PNDSP"] = pnds;
                    }
                    else
                    {
                        _pagex.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Her hangi bir yükleme kaydı bulunamadı!" });
                        return;
                    }
                }
            }

            if (!isReadOnly)
            {
                // P0810 routes editable visits through the sync popup instead of opening them
                // directly, except for accounts whose CustomCode9 is 99.
                bool bisterminalservicekp = ParamHelper.GetBoolParameterValue("P0810");

                if (this.currAcc.CustomCode9 == 99)
                    bisterminalservicekp = false;

                if (bisterminalservicekp)
                {
                    // This branch neither replaces the main page nor calls StartVisit here. The
                    // return inside the lambda only ends the lambda, after the service-unavailable
                    // notice.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                        {
                            this.Navigation.PushPopupAsync(new ppSyncGetLite(1), false);
                        }
                        else
                        {
                            _pagex.OnNotify(new NSNotify() { Type = enumNotifyType.Exception, Data = Resx.AppLocalization.MSG_SERVICENOTALIVE });
                            return;
                        }

                    });
                }
                else
                {
                    // The visit page becomes the main page before StartVisit records the visit for
                    // the reloaded account.
                    Application.Current.MainPage = Styles.GenerateNavigationPage(new NavigationPage(new mpVisit()));
                    AppVALVIVIO.odService.StartVisit(this.currAcc);
                }
            }
            else
                Application.Current.MainPage = Styles.GenerateNavigationPage(new NavigationPage(new mpVisit()));
        }
    }
}

/*
 * Builds the action panel for one customer account during a visit or work order, as two
 * side-by-side lists of npMenuItem tiles. PrepareModulItems assembles the tiles from system
 * parameters, the account's lock state, counts read from the local database and the MDO
 * definitions. RefreshItems splits those tiles by AdditionalInt into a compact list and a tall
 * list. One tap handler dispatches on the tile Id, running clock, location, sync, risk and rule
 * checks before it opens a page, a document screen or a printout. UpdateTimer rewrites the
 * visit-timer tile from the hosting page's visit start, and CheckDataObjectRule decides whether a
 * work-order result may be entered. The count queries take company and account from
 * Application.Current.Properties (ACMP, CST) instead of from the constructor arguments.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using Acr.UserDialogs;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using SlideOverKit;
using teltaRia.Resx;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Paging;
using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.CRM;
using teltaRia.Pages.Popups;
using teltaRia.Pages.ServiceDesk;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace teltaRia.Pages
{
    /// <summary>
    /// Holds the account, the optional work order and the hosting page given to the constructor.
    /// UpdateTimer casts the page to pgCurrAcc and dereferences the result, and the collection tile
    /// casts it to MenuContainerPage, so the page has to be of those types for those paths to work.
    /// </summary>
    public class cwActions : ContentView
    {
        /// <summary>
        /// Raised by one on each UpdateTimer call and never reset inside this class.
        /// </summary>
        public int tmr1;
        /// <summary>
        /// Every tile from the latest PrepareModulItems run. It is cleared at the start of each run
        /// and then filtered into the two lists by RefreshItems.
        /// </summary>
        private List<npMenuItem> menuItems = new List<npMenuItem>();
        /// <summary>
        /// Work-order MDO tiles in priority order, which CheckDataObjectRule walks to group and
        /// count entered data. It is only appended to in the branch where a work order is present.
        /// </summary>
        private List<npMenuItem> MDOPages = new List<npMenuItem>();
        /// <summary>
        /// Visit-timer tile with Id 9999, whose Title and colour UpdateTimer rewrites in place. It
        /// is only created when the VDSRD property is not "Y"; while it is null, UpdateTimer
        /// changes nothing.
        /// </summary>
        private npMenuItem timeritem;

        /// <summary>
        /// Account the tiles are built for. Its OID, codes, coordinates, type and lock flags drive
        /// both tile selection and the checks run on a tap.
        /// </summary>
        private NSCurrAcc currAcc;
        /// <summary>
        /// Optional work order. When it is non-null, the MDO tiles come from the work order's own
        /// assignments, and the result and comments tiles take the place of the skip-visit tile.
        /// </summary>
        private NSWorkOrder woOrder;
        /// <summary>
        /// Compact list fed with AdditionalInt 0 tiles, such as documents, collection and MDOs.
        /// </summary>
        private ListView lstActions;
        /// <summary>
        /// Tall side list fed with AdditionalInt 1 tiles, such as the timer, duties, surveys, notes
        /// and location.
        /// </summary>
        private ListView lstStActions;
        /// <summary>
        /// Hosting page, used for alerts, navigation pushes and the visit start time that the timer
        /// reads.
        /// </summary>
        private ContentPage currAccPage;

        /// <summary>
        /// Creates both lists, places them next to each other, fills them and only then attaches
        /// the tap handler.
        /// </summary>
        public cwActions(NSCurrAcc currentAccount, NSWorkOrder workOrder, ContentPage page)
        {
            currAcc = currentAccount;
            woOrder = workOrder;
            currAccPage = page;
            // Fixed 80-unit rows with ActionTemplate. Because uneven rows are off, the Height
            // value of a tile has no effect in this list.
            lstActions = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                ItemTemplate = new DataTemplate(typeof(ActionTemplate)),
                IsGroupingEnabled = false,
                RowHeight = 80
            };
            // Uneven rows let each ActionBigTemplate row take its height from the tile's bound
            // Height, for example 40 for the timer tile and 160 for the other side tiles.
            lstStActions = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(typeof(ActionBigTemplate)),
                IsGroupingEnabled = false
            };

            // Horizontal layout with no spacing that puts the two lists side by side on a grey
            // background and fills the content view.
            var stackLayout = new StackLayout
            {
                BackgroundColor = Colors.HavyLightGrey,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 50,
                Spacing = 0
            };
            // The order of adding sets the placement: the compact list first, then the tall list.
            stackLayout.Children.Add(lstActions);
            stackLayout.Children.Add(lstStActions);
            Content = stackLayout;


            // Builds the tiles and assigns both ItemsSource values before any tap handler is
            // attached.
            RefreshItems();
            // Both lists share one handler. It branches on the tapped tile's Id, not on which list
            // raised the event.
            lstActions.ItemTapped += LstActions_FlowItemTapped;
            lstStActions.ItemTapped += LstActions_FlowItemTapped;
        }

        #region Functions

        /// <summary>
        /// Entry point for every tile tap. The compact list is disabled while the async work runs
        /// and is re-enabled at the end or just before each early return. The checks go from
        /// general to specific: system clock, location service, then the rules for each Id.
        /// Navigation or printing happens only after all checks for that Id pass. Ids of 9800 and
        /// above are MDO tiles, Ids 10 to 51 sit in one if-else chain, and Ids from 60 up are
        /// handled by a second chain that follows it.
        /// </summary>
        private async void LstActions_FlowItemTapped(object sender, ItemTappedEventArgs e)
        {
            lstActions.IsEnabled = false;

            // If the clock check fails, no tile action runs, and the outer else raises an error
            // notification instead.
            if (AppVALVIVIO.CheckSystemDateTimeCorrection(currAccPage))
            {
                // If the location-service check fails, all tile actions are skipped. The list is
                // still re-enabled at the end of the method.
                if (AppVALVIVIO.CheckLocationServiceEnabled(currAccPage))
                    if (e.Item != null)
                    {
                        var _item = e.Item as npMenuItem;
                        // The timer tile has to be excluded before the >= 9800 test, because 9999
                        // would otherwise be routed as an MDO tile.
                        if (_item.Id == 9999) { lstActions.IsEnabled = true; return; }

                        // PrepareModulItems gives MDO tiles Ids counting up from 9800, one per MDO
                        // row it reads.
                        if (_item.Id >= 9800)
                        {
                            // FormType and Link were copied from columns of the MDO row when the
                            // tile was built.
                            if (_item.FormType == 1) // external form service
                            {
                                // Falls back to odService.GetUser when the USR property does not
                                // hold an NSUser.
                                var user = Application.Current.Properties["USR"] as NSUser;
                                if (user == null) { user = AppVALVIVIO.odService.GetUser(); }
                                // Fills the link placeholders with the user, company, branch,
                                // account codes and the current visit id. The replacement order
                                // does no harm here: #CURRACCCODE# ends with "#", so it does not
                                // match inside #CURRACCCODE1# and the codes after it. Account
                                // values go in without the quote doubling that SqlText applies to
                                // the line queries.
                                var m_link =
                                    _item.Link.Replace("#USERID#", user.OId.ToString()).Replace("#USERNAME", user.UserName)
                                       .Replace("#COMPANYID", (Application.Current.Properties["ACMP"] as NSCompany).OID.ToString())
                                       .Replace("#BRANCHID", (Application.Current.Properties["ABCH"] as NSBranch).OID.ToString())
                                       .Replace("#CURRACCID#", currAcc.OID.ToString())
                                       .Replace("#CURRACCCODE#", currAcc.Code)
                                       .Replace("#CURRACCCODE1#", currAcc.CustomCode1)
                                       .Replace("#CURRACCCODE2#", currAcc.CustomCode2)
                                       .Replace("#CURRACCCODE3#", currAcc.CustomCode3)
                                       .Replace("#CURRACCCODE4#", currAcc.CustomCode4)
                                       .Replace("#VISITID#", AppVALVIVIO.VisitID.ToString());

                                // Opens the finished link with the platform launcher. System.Uri
                                // throws a UriFormatException for text that is not a valid
                                // absolute URI.
                                await Xamarin.Essentials.Launcher.OpenAsync(new Uri(m_link));
                            }
                            else if (!AppVALVIVIO.odService.IsMDOMultipleRecordAllowd(_item.MDO.Value))
                            {
                                // Single-record MDOs go through the entry-location check and the
                                // before-save check and then open the tabbed editor. Multi-record
                                // MDOs skip both checks and open the record list.
                                var _hasmessage = false;
                                // Definition of the tapped MDO. Its Title marker and its
                                // BeforeSaveSQL control the two checks below.
                                var mdo = AppVALVIVIO.odService.GetMobileDataObject(_item.MDO.Value);

                                // The distance check applies only when the MDO title contains
                                // "$~", the account OID is above -1 and P0670 is on.
                                if (mdo.Title.Contains("$~") && currAcc.OID > -1 && ParamHelper.GetBoolParameterValue("P0670")) // giriş konumu
                                {
                                    // Starts true and can only be switched off. P0664 limits the
                                    // check to accounts in the route, and P0663 drops it when the
                                    // account already has a visit today. An account with no stored
                                    // latitude or longitude is never distance-checked.
                                    bool _checklocation = true;
                                    if (ParamHelper.GetBoolParameterValue("P0664")) // rotada mı
                                        _checklocation = AppVALVIVIO.odService.IsCurrAccInRoute(currAcc.OID);

                                    if (_checklocation && ParamHelper.GetBoolParameterValue("P0663")) // aynı gün tekrar ziyaret mi
                                        _checklocation = !AppVALVIVIO.odService.IsCurrAccHasVisitToday(currAcc.OID);

                                    if (_checklocation && currAcc.Latitude != null && currAcc.Longitude != null)
                                    {
                                        // Shows a loading dialog during the position lookup. The
                                        // using block disposes of it on every exit, including the
                                        // early returns inside.
                                        using (var prgb = Acr.UserDialogs.UserDialogs.Instance.Loading(null, null, null, true, null))
                                        {
                                            prgb.Title = AppLocalization.MSG_GETTINGLOCATIONWAIT;
                                            prgb.Show();

                                            var locator = CrossGeolocator.Current;
                                            // Waits up to 8000 ms for a device fix. A null
                                            // position is reported as an error and blocks the
                                            // tile.
                                            var position = await locator.GetPositionAsync(TimeSpan.FromMilliseconds(8000));
                                            if (position != null)
                                            {
                                                // Distance between the stored account coordinates
                                                // and the device position, multiplied by 1000 before
                                                // it is compared with the integer from P0662. For
                                                // example, a GetDistance result of 0.35 becomes 350,
                                                // which is refused when P0662 is 200 and allowed
                                                // when it is 500.
                                                var lastDistance = LocationHelper.GetDistance((double)currAcc.Latitude.Value, (double)currAcc.Longitude.Value, position.Latitude, position.Longitude, 'M') * 1000;
                                                // eğer lat long girilmemişse, kontrol yapılmayacak
                                                var _difmeters = ParamHelper.GetIntParameterValue("P0662");

                                                // Turns a negative result into its absolute value
                                                // before the comparison.
                                                if (lastDistance < 0) { lastDistance = lastDistance * -1; }
                                                // A distance equal to the threshold passes. Only a
                                                // strictly larger one shows the mismatch alert, with
                                                // both numbers, and stops the tap.
                                                if (lastDistance > _difmeters)
                                                {
                                                    await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, lastDistance, _difmeters), AppLocalization.LBL_CLOSE);
                                                    lstActions.IsEnabled = true;
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.WARN_LOCATIONNOTRETRIEVED });
                                                lstActions.IsEnabled = true;
                                                return;
                                            }
                                        }
                                    }
                                }

                                // A BeforeSaveSQL that contains "@@" is run as a pre-check. The
                                // "@@" marks are removed and the placeholders are filled before
                                // the query executes.
                                if (!string.IsNullOrEmpty(mdo.BeforeSaveSQL) && mdo.BeforeSaveSQL.Contains("@@"))
                                {
                                    string _sql = mdo.BeforeSaveSQL.Replace("@@", "");
                                    // {MDO.OID} becomes the tapped MDO. {WorkOrder.OID} and
                                    // {CurrAcc.OID} come from the WST and CST properties and are
                                    // left unreplaced when those properties are null.
                                    _sql = _sql.Replace("{MDO.OID}", _item.MDO.Value.ToString());

                                    if (Application.Current.Properties["WST"] != null)
                                    {
                                        var o = Application.Current.Properties["WST"] as NSWorkOrder;
                                        _sql = _sql.Replace("{WorkOrder.OID}", o.OID);
                                    }
                                    if (Application.Current.Properties["CST"] != null)
                                    {
                                        var c = Application.Current.Properties["CST"] as NSCurrAcc;
                                        _sql = _sql.Replace("{CurrAcc.OID}", c.OID.ToString());
                                    }
                                    // Any returned row counts as a message: its first column is
                                    // shown and the MDO editor is not opened. An empty result lets
                                    // navigation continue.
                                    using (IDbQuery dbQuery = AppVALVIVIO.dbService.database.CreateQuery(_sql))
                                    {
                                        if (dbQuery.Read())
                                        {
                                            _hasmessage = true;
                                            await currAccPage.DisplayAlert(dbQuery.GetValueString(0), AppLocalization.LBL_WARN, AppLocalization.BTN_CONTINUE);
                                        }
                                    }
                                }

                                // Opens the tabbed MDO page with an initial master key built from
                                // the MDO, the account and the work-order OID. The OID is null
                                // when there is no work order.
                                if (!_hasmessage)
                                    await Navigation.PushAsync(new pgMDOTabbedPage(_item.MDO.Value, AppVALVIVIO.odService.GetMDOInitialMasterKey(_item.MDO.Value, currAcc, woOrder != null ? woOrder.OID : null)));
                            }
                            else
                                await Navigation.PushAsync(new pgMDOMultiList(_item.MDO.Value));
                        }
                        else if (_item.Id == 10 || _item.Id == 20 || _item.Id == 30)
                        {
                            // For invoice (20) and dispatch (30) only, P0672 turns on the same
                            // route, same-day and distance rules as the MDO check. Here failures
                            // are also written to the system log.
                            if (_item.Id == 20 || _item.Id == 30)
                                if (ParamHelper.GetBoolParameterValue("P0672")) // irsaliye tarih lokasyoncheck
                                {
                                    bool _checklocation = true;
                                    if (ParamHelper.GetBoolParameterValue("P0664")) // rotada mı
                                        _checklocation = AppVALVIVIO.odService.IsCurrAccInRoute(currAcc.OID);

                                    if (_checklocation && ParamHelper.GetBoolParameterValue("P0663")) // aynı gün tekrar ziyaret mi
                                        _checklocation = !AppVALVIVIO.odService.IsCurrAccHasVisitToday(currAcc.OID);

                                    if (_checklocation && currAcc.Latitude != null && currAcc.Longitude != null)
                                    {
                                        using (var prgb = Acr.UserDialogs.UserDialogs.Instance.Loading(null, null, null, true, null))
                                        {
                                            prgb.Title = AppLocalization.MSG_GETTINGLOCATIONWAIT;
                                            prgb.Show();

                                            var locator = CrossGeolocator.Current;
                                            var position = await locator.GetPositionAsync(TimeSpan.FromMilliseconds(8000));
                                            if (position != null)
                                            {
                                                var lastDistance = LocationHelper.GetDistance((double)currAcc.Latitude.Value, (double)currAcc.Longitude.Value, position.Latitude, position.Longitude, 'M') * 1000;
                                                // eğer lat long girilmemişse, kontrol yapılmayacak
                                                var _difmeters = ParamHelper.GetIntParameterValue("P0662");

                                                if (lastDistance < 0) { lastDistance = lastDistance * -1; }
                                                if (lastDistance > _difmeters)
                                                {
                                                    // Logs the refusal, with both distance and
                                                    // threshold, under a "DocStart() =>" prefix before
                                                    // the alert is shown.
                                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, 0, currAcc.OID, "DocStart() => " + string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, lastDistance, _difmeters), null, null);
                                                    await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, lastDistance, _difmeters), AppLocalization.LBL_CLOSE);
                                                        lstActions.IsEnabled = true;
                                                        return;
                                                }
                                            }
                                            else
                                            {
                                                // A missing device fix is logged as well as
                                                // notified, and the document is not started.
                                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, 0, currAcc.OID, "DocStart() => " + AppLocalization.WARN_LOCATIONNOTRETRIEVED, null, null);

                                                (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.WARN_LOCATIONNOTRETRIEVED });
                                                    lstActions.IsEnabled = true;
                                                    return;
                                            }
                                        }
                                    }
                                }

                            // Applies to all three document types. Only latitude is tested: null
                            // or exactly 0 blocks the tile when the parameter is on.
                            if (ParamHelper.GetBoolParameterValue("GALDAVIK_SIPCARIKONUM") && (currAcc.Latitude == null || currAcc.Latitude == 0))  // cari konumu giriş zorunluluğu
                            {
                                (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.WARN_NEEDLOCATIONCUSTOMER });
                                    lstActions.IsEnabled = true;
                                    return;
                            }

                            // Both flags are cleared before the risk check, so a value left by an
                            // earlier document does not carry into this one. They are set again
                            // below only when the user confirms a maturity warning.
                            Application.Current.Properties["SLMATISS"] = null; // risk aksiyonunda hata mesajı uyarısında "belgeye devam" dediyse riski aşmayacak 
                            Application.Current.Properties["SLMATISSMSG"] = null;

                            // A pending data sync stops every sales-document tile before any risk
                            // work is done.
                            if (AppVALVIVIO.CheckSyncIsNeeded())
                            {
                                await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATEDATA, AppLocalization.LBL_CLOSE);
                                    lstActions.IsEnabled = true;
                                    return;
                            }

                            // The risk account starts as a fresh read of the current account. If a
                            // distributor main customer is set, risk is judged on that account
                            // instead, and the tile stops if that account cannot be loaded.
                            var rcr = AppVALVIVIO.odService.GetCurrAcc(currAcc.OID);

                            if (currAcc.DistributorMainCustomer != null)
                            {
                                rcr = AppVALVIVIO.odService.GetCurrAcc(currAcc.DistributorMainCustomer.Value);
                                if (rcr == null)
                                {
                                    await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_DISTMAINCUSTOMER, AppLocalization.LBL_CLOSE);
                                        lstActions.IsEnabled = true;
                                        return;
                                }
                            }

                            // Maps the tile Id to a slip type: 10 stays SalesOrder, 20 becomes
                            // SalesInvoice and 30 becomes SalesDispatch. The risk action is then
                            // read from the matching field of the risk account.
                            enumSlipType _sliptype = enumSlipType.SalesOrder;
                            if (_item.Id == 20) { _sliptype = enumSlipType.SalesInvoice; } else if (_item.Id == 30) { _sliptype = enumSlipType.SalesDispatch; }
                            enumRiskAction rt = rcr.RiskActionOnSalesOrder;
                            if (_sliptype == enumSlipType.SalesDispatch) { rt = rcr.RiskActionOnSalesWayBill; } else if (_sliptype == enumSlipType.SalesInvoice) { rt = rcr.RiskActionOnSalesInvoice; }
                            // NonControl skips the maturity check. Any other action asks
                            // GetMaturity for this slip type with two zero arguments and acts on
                            // its IsWarn result.
                            if (rt != enumRiskAction.NonControl)
                            {
                                CurrAccMaturityValues mvalues = rcr.GetMaturity(_sliptype, 0, 0);
                                if (mvalues.IsWarn)
                                {
                                    // The average-based message joins the overdue amount with the
                                    // LCRNC currency text, the average maturity days, the document
                                    // count and the required minimum collection. For example,
                                    // 12345.6 formatted with "#,##0.00#" becomes "12,345.60" in a
                                    // culture that uses comma grouping.
                                    var msgf = AppLocalization.WARN_MATURITYEXCEEDED;
                                    msgf = string.Format(msgf, string.Format("{0:#,##0.00#}", mvalues.MaturityAmount) + Application.Current.Properties["LCRNC"] + " / " + mvalues.AvgMaturityDay + "gün (" + mvalues.DocCount + " belge)", string.Format("{0:#,##0.00#}{1}", mvalues.RequiredMinCollection, Application.Current.Properties["LCRNC"]));

                                    // When the figures are not average-based, the shorter second
                                    // message replaces the first one, keeping only the required
                                    // collection, the currency and the document count.
                                    if (!mvalues.IsAvg)
                                    {
                                        msgf = AppLocalization.WARN_MATURITYEXCEEDED2;
                                        msgf = string.Format(msgf, string.Format("{0:#,##0.00#}{1} ({2} belge)", mvalues.RequiredMinCollection, Application.Current.Properties["LCRNC"], mvalues.DocCount));
                                    }

                                    // WarnUser logs the message and asks Continue or Cancel.
                                    // Cancel stops the tile. Continue stores SLMATISS as true and
                                    // the message in SLMATISSMSG, then carries on.
                                    if (rt == enumRiskAction.WarnUser)
                                    {
                                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Info, ODataService.enumMNo.Order, rcr.OID, msgf, null, null);
                                        if (!await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, msgf, AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                                        {
                                            lstActions.IsEnabled = true;
                                            return;
                                        }
                                        Application.Current.Properties["SLMATISS"] = true;
                                        Application.Current.Properties["SLMATISSMSG"] = msgf;
                                    }
                                    else if (rt == enumRiskAction.Block)
                                    {
                                        // Block re-enables the list, logs and shows the message,
                                        // and always ends the tap without opening the document.
                                        lstActions.IsEnabled = true;

                                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Info, ODataService.enumMNo.Order, rcr.OID, msgf, null, null);
                                        await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, msgf, AppLocalization.LBL_CLOSE);
                                        return;
                                    }
                                }
                            }

                            // Chooses the notification area and log module: an order uses
                            // OnSalesOrder and OrderSlip, an invoice uses OnSalesInvoice and
                            // Invoice, and a dispatch uses OnSalesInvoice with Waybill.
                            var etype = enumFieldNotificationArea.OnSalesOrder;
                            var _enums = ODataService.enumMNo.OrderSlip;
                            if (_item.Id == 20) { etype = enumFieldNotificationArea.OnSalesInvoice; _enums = ODataService.enumMNo.Invoice; } else if (_item.Id == 30) { etype = enumFieldNotificationArea.OnSalesInvoice; _enums = ODataService.enumMNo.Waybill; }

                            // Only the first available notification is logged and shown, because
                            // the loop breaks after one pass. Navigation still goes ahead once
                            // that alert is closed.
                            var _notify = FieldNotificationHelper.GetAvailableNotification(currAcc.OID, etype);
                            if (_notify.Count > 0)
                            {
                                foreach (NSFieldNotification fn in _notify)
                                {
                                    lstActions.IsEnabled = true;
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Info, _enums, currAcc.OID, fn.Description, null, null);
                                    await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, fn.Description, AppLocalization.LBL_CLOSE);
                                    break;
                                }
                            }

                            // PRFL is cleared before each new slip page is created.
                            Application.Current.Properties["PRFL"] = null;
                            // Any exception from building pgSlip or from NavigatePage is kept and
                            // its message is shown in an alert after the catch block.
                            Exception hex = null;
                            try
                            {
                                pgSlip pg = new pgSlip(_sliptype, null);
                                (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(pg);
                            }
                            catch (Exception ex)
                            {
                                hex = ex;
                            }
                            if (hex != null) { await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, hex.Message, AppLocalization.LBL_CLOSE); }
                        }
                        else
                            if (_item.Id == 40)
                        {
                            // Customer return (Id 40) checks sync first, then the optional P0672
                            // location rule, and then opens the return-dispatch slip. It does not
                            // run the risk or field-notification checks that sales documents go
                            // through.
                            if (AppVALVIVIO.CheckSyncIsNeeded())
                            {
                                await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATEDATA, AppLocalization.LBL_CLOSE);
                                lstActions.IsEnabled = true;
                                return;
                            }

                            if (ParamHelper.GetBoolParameterValue("P0672")) // irsaliye tarih lokasyoncheck
                            {
                                bool _checklocation = true;
                                if (ParamHelper.GetBoolParameterValue("P0664")) // rotada mı
                                    _checklocation = AppVALVIVIO.odService.IsCurrAccInRoute(currAcc.OID);

                                if (_checklocation && ParamHelper.GetBoolParameterValue("P0663")) // aynı gün tekrar ziyaret mi
                                    _checklocation = !AppVALVIVIO.odService.IsCurrAccHasVisitToday(currAcc.OID);

                                if (_checklocation && currAcc.Latitude != null && currAcc.Longitude != null)
                                {
                                    using (var prgb = Acr.UserDialogs.UserDialogs.Instance.Loading(null, null, null, true, null))
                                    {
                                        prgb.Title = AppLocalization.MSG_GETTINGLOCATIONWAIT;
                                        prgb.Show();

                                        var locator = CrossGeolocator.Current;
                                        var position = await locator.GetPositionAsync(TimeSpan.FromMilliseconds(8000));
                                        if (position != null)
                                        {
                                            var lastDistance = LocationHelper.GetDistance((double)currAcc.Latitude.Value, (double)currAcc.Longitude.Value, position.Latitude, position.Longitude, 'M') * 1000;
                                            // eğer lat long girilmemişse, kontrol yapılmayacak
                                            var _difmeters = ParamHelper.GetIntParameterValue("P0662");

                                            if (lastDistance < 0) { lastDistance = lastDistance * -1; }
                                            // Same scaled-distance comparison against P0662 as the
                                            // other document tiles, with the refusal logged before
                                            // the alert.
                                            if (lastDistance > _difmeters)
                                            {
                                                lstActions.IsEnabled = true;
                                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, 0, currAcc.OID, "DocStart() => " + string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, lastDistance, _difmeters), null, null);
                                                await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, lastDistance, _difmeters), AppLocalization.LBL_CLOSE);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            lstActions.IsEnabled = true;
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, 0, currAcc.OID, "DocStart() => " + AppLocalization.WARN_LOCATIONNOTRETRIEVED, null, null);

                                            (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.WARN_LOCATIONNOTRETRIEVED });
                                            return;
                                        }
                                    }
                                }
                            }

                            // Opens a SalesReturnDispatch slip with no template argument once
                            // every check has passed.
                            Application.Current.Properties["PRFL"] = null;
                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgSlip(enumSlipType.SalesReturnDispatch, null));
                        }
                        else
                            if (_item.Id == 41)
                        {
                            // Purchase return (Id 41) only requires up-to-date data before it
                            // opens a PurchaseReturnWaybill slip.
                            if (AppVALVIVIO.CheckSyncIsNeeded())
                            {
                                await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATEDATA, AppLocalization.LBL_CLOSE);
                                    lstActions.IsEnabled = true;
                                    return;
                            }
                            Application.Current.Properties["PRFL"] = null;
                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgSlip(enumSlipType.PurchaseReturnWaybill, null));
                        }
                        else
                            if (_item.Id == 42)
                        {
                            // One-to-one exchange (Id 42) only requires up-to-date data before it
                            // opens a OneToOneExchange slip.
                            if (AppVALVIVIO.CheckSyncIsNeeded())
                            {
                                await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATEDATA, AppLocalization.LBL_CLOSE);
                                    lstActions.IsEnabled = true;
                                    return;
                            }
                            Application.Current.Properties["PRFL"] = null;
                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgSlip(enumSlipType.OneToOneExchange, null));
                        }
                        else
                            if (_item.Id == 50)
                        {
                            // Collection (Id 50) checks sync and then opens the hosting page's
                            // slide-over menu through ShowMenuAction, so currAccPage has to be a
                            // MenuContainerPage.
                            if (AppVALVIVIO.CheckSyncIsNeeded())
                            {
                                await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATEDATA, AppLocalization.LBL_CLOSE);
                                    lstActions.IsEnabled = true;
                                    return;
                            }
                            (currAccPage as MenuContainerPage).ShowMenuAction?.Invoke();
                        }
                        else //Makbuz Basım
                            if (_item.Id == 51)
                        {
                            // Prints the visit receipt for this account. Any exception is caught
                            // and its message is shown as a warning.
                            PrintHelper ph = new PrintHelper();
                            Exception hex = null;
                            try
                            {
                                ph.PrintVisit(currAcc.OID);
                            }
                            catch (Exception ex)
                            {
                                hex = ex;
                            }
                            if (hex != null) { await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, hex.Message, AppLocalization.LBL_CLOSE); }
                            ph = null;
                        }

                        // Separate chain from the one above. Ids already handled there match no
                        // case here and pass through untouched.
                        if (_item.Id == 60)
                        {
                            // Skip-visit is refused when any order slip or product slip row exists
                            // for the account; the condition has no IsSend filter. Otherwise the
                            // skip-reason page is pushed.
                            if (AppVALVIVIO.odService.IsRecordExists("EOrderSlip", " CurrAcc =  " + currAcc.OID)
                               || AppVALVIVIO.odService.IsRecordExists("EProductSlip", " CurrAcc =  " + currAcc.OID)
                               )
                            {
                                await currAccPage.DisplayAlert(AppLocalization.LBL_WARN, "Girilen Belgeler Mevcut! Boşgeç giremezsiniz!", AppLocalization.LBL_CLOSE);
                            }
                            else
                            {
                                await currAccPage.Navigation.PushAsync(new pgSkipReason(false, null));
                            }
                        }
                        else
                            if (_item.Id == 100)
                        {
                            // Ids 100 to 128 push their page onto the hosting page's navigation
                            // stack with no further checks.
                            await currAccPage.Navigation.PushAsync(new pgTasks(enumTaskType.Visit));
                        }
                        else
                            if (_item.Id == 101)
                        {
                            await currAccPage.Navigation.PushAsync(new pgSurvey(enumSurveyType.Visit));
                        }
                        else
                            if (_item.Id == 105)
                        {
                            await currAccPage.Navigation.PushAsync(new pgDocuments(true));
                        }
                        else
                            if (_item.Id == 110)
                        {
                            await currAccPage.Navigation.PushAsync(new pgVisitNoteTab());
                        }
                        else
                            if (_item.Id == 120)
                        {
                            await currAccPage.Navigation.PushAsync(new ppCurrAccLocation());
                        }
                        else
                            if (_item.Id == 128)
                        {
                            await currAccPage.Navigation.PushAsync(new ppWorkOrderComments());
                        }
                        else
                            if (_item.Id == 132)
                        {
                            // Result entry is allowed only when CheckDataObjectRule passes. A
                            // failure is logged under the Visit module and notified.
                            if (!CheckDataObjectRule())
                            {
                                // Rule check mantığı bütün mdo'ları doldurmayı zorunlu kılıyor...
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Visit, currAcc.OID, AppLocalization.WARN_MANDATORYMDOS, null, null);
                                (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.WARN_MANDATORYMDOS });
                                lstActions.IsEnabled = true;
                                return;
                            }

                            await currAccPage.Navigation.PushAsync(new pgWorkOrderResult());
                        }
                        else
                            if (_item.Id == 209)
                        {
                            // Proposals are opened filtered to this account's OID.
                            await currAccPage.Navigation.PushAsync(new pgProposals(currAcc.OID));
                        }
                    }
            }
            else
                (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = "Sistem saati doğrulaması yapılamadı!" });

            // Reached after every completed action, after a failed clock or location check and
            // after a tap with no item.
            lstActions.IsEnabled = true;
        }

        /// <summary>
        /// Doubles single quotes so that a value can sit inside a quoted SQL literal in the line
        /// templates; for example it's becomes it''s. A null value yields null through the ?.
        /// operator.
        /// </summary>
        private static string SqlText(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Rebuilds all tiles and reassigns both sources. FindAll returns new lists, so each
        /// refresh hands the lists new collections. Tiles whose AdditionalInt is neither 0 nor 1
        /// appear in neither list.
        /// </summary>
        public void RefreshItems()
        {
            PrepareModulItems();
            lstActions.ItemsSource = menuItems.FindAll(x => x.AdditionalInt == 0);
            lstStActions.ItemsSource = menuItems.FindAll(x => x.AdditionalInt == 1);
        }

        /// <summary>
        /// Unsent visit notes for the CST account in the ACMP company, turned into a title suffix:
        /// 0 gives "" and 3 gives " (3)".
        /// </summary>
        private string GetVisitNoteCountString()
        {
            string _txt = "";
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                @"select count(*) as ln from EVisitNotes where Company = {1} and CurrAcc = {0} and IsSend = 0"
                , (Application.Current.Properties["CST"] as NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    if (_cnt > 0)
                    {
                        _txt = " (" + _cnt.ToString() + ")";
                    }
                }
            }
            return _txt;
        }

        /// <summary>
        /// All rows in VisitOldNotes for the account and company. PrepareModulItems only tests
        /// whether the result is above zero.
        /// </summary>
        private int GetVisitNoteTotalCountString()
        {
            int _cnt=0;
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                @"select count(*) as ln from VisitOldNotes where Company = {1} and CurrAcc = {0} "
                , (Application.Current.Properties["CST"] as NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (_query.Read())
                {
                    _cnt = _query.GetValueInt32(0).Value;
              
                }
            }
            return _cnt;
        }

        /// <summary>
        /// Type-10 duties linked through DutyCurrAcc whose StartDate is at or before now and whose
        /// EndDate is at or after today at 23:55, compared as "yyyy-MM-dd HH:mm" text. A result
        /// above zero decides whether the duty tile is shown at all.
        /// </summary>
        private int GetAvDutyCountString()
        {
            int _txt =0;
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                @"select count(*) as ln from Duty 
                  where (Company is null or Company = {1})
                    and Type = 10
                    and OID in (select Duty from DutyCurrAcc where CurrAcc = {0})
                    and  StartDate <= '{2}' and EndDate >= '{3}' "
                , (Application.Current.Properties["CST"] as NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID,
                 string.Format("{0:yyyy-MM-dd HH:mm}", DateTime.Now),
                string.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 23:55"

                     )))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                        _txt =_cnt;
                }
            }
            return _txt;
        }


        /// <summary>
        /// Same duty filter but without duties that already have an EDutyAnswer for the account,
        /// and with a 23:59 end bound. The result becomes the duty tile's badge.
        /// </summary>
        private int GetDutyCountString()
        {
            int _txt = 0;
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                @"select count(*) as ln from Duty 
                  where (Company is null or Company = {1})
                    and Type = 10
                    and OID in (select Duty from DutyCurrAcc where CurrAcc = {0})
                    and OID not in (select Duty from EDutyAnswer where CurrAcc = {0})
                    and  StartDate <= '{2}' and EndDate >= '{3}' "
                , (Application.Current.Properties["CST"] as NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID,
                 string.Format("{0:yyyy-MM-dd HH:mm}", DateTime.Now),
                string.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 23:59"

                     )))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    _txt = _cnt;
                }
            }
            return _txt;
        }

        /// <summary>
        /// Type-10 surveys linked to the account through FieldSurveyCurrAcc. A result above zero
        /// decides whether the survey tile is shown.
        /// </summary>
        private int GetAvSurveyCountString()
        {
            int _txt = 0;
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                @"select count(*) as ln from FieldSurvey 
                  where (Company is null or Company = {1})
                    and Type = 10
                    and OID in (select FieldSurvey from FieldSurveyCurrAcc where CurrAcc = {0}) "
                , (Application.Current.Properties["CST"] as NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID
                 
                     )))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    _txt = _cnt;
                }
            }
            return _txt;
        }

        /// <summary>
        /// Uses the same query text as GetAvSurveyCountString. Its result is used as the survey
        /// tile's badge.
        /// </summary>
        private int GetSurveyCountString()
        {
            int _txt = 0;
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                @"select count(*) as ln from FieldSurvey 
                  where (Company is null or Company = {1})
                    and Type = 10
                    and OID in (select FieldSurvey from FieldSurveyCurrAcc where CurrAcc = {0}) "
                , (Application.Current.Properties["CST"] as NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID

                     )))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    _txt = _cnt;
                }
            }
            return _txt;
        }

        /// <summary>
        /// Unsent sales orders whose ShipTo is the CST account, turned into a suffix such as "
        /// (2)", or "" when there are none.
        /// </summary>
        private string GetOrderCountString()
        {
            string _txt = "";
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                string.Format("select count(*) as ln from EOrderSlip where Company = {0} and ShipTo = {1} and IsSend = 0"
                , (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    if (_cnt > 0)
                    {
                        _txt = " (" + _cnt.ToString() + ")";
                    }
                }
            }
            return _txt;
        }

        /// <summary>
        /// Unsent product slips of type 10 for the CST account, turned into the invoice tile's
        /// suffix.
        /// </summary>
        private string GetInvoiceCountString()
        {
            string _txt = "";
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                string.Format("select count(*) as ln from EProductSlip where Company = {0} and ShipTo = {1} and Type = 10 and IsSend = 0"
                , (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    if (_cnt > 0)
                    {
                        _txt = " (" + _cnt.ToString() + ")";
                    }
                }
            }
            return _txt;
        }

        /// <summary>
        /// Unsent product slips of type 30 for the CST account, turned into the waybill tile's
        /// suffix.
        /// </summary>
        private string GetWaybillCountString()
        {
            string _txt = "";
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                string.Format("select count(*) as ln from EProductSlip where Company = {0} and ShipTo = {1} and Type = 30 and IsSend = 0"
                , (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    if (_cnt > 0)
                    {
                        _txt = " (" + _cnt.ToString() + ")";
                    }
                }
            }
            return _txt;
        }

        /// <summary>
        /// Unsent product slips whose type is one of those listed, turned into the customer-return
        /// tile's suffix.
        /// </summary>
        private string GetReturnCountString()
        {
            string _txt = "";
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                string.Format("select count(*) as ln from EProductSlip where Company = {0} and ShipTo = {1} and Type in (12,31) and IsSend = 0"
                , (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    if (_cnt > 0)
                    {
                        _txt = " (" + _cnt.ToString() + ")";
                    }
                }
            }
            return _txt;
        }

        /// <summary>
        /// Unsent collections where the account is either CurrAcc or VCurrAcc, turned into the
        /// collection tile's suffix.
        /// </summary>
        private string GetCollectionCountString()
        {
            string _txt = "";
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                string.Format("select count(*) as ln from ECollection where Company = {0} and (CurrAcc = {1} or VCurrAcc = {1}) and IsSend = 0"
                , (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    int _cnt = _query.GetValueInt32(0).Value;
                    if (_cnt > 0)
                    {
                        _txt = " (" + _cnt.ToString() + ")";
                    }
                }
            }
            return _txt;
        }

        /// <summary>
        /// Sum of three unsent counts: product slips, order slips and collections. A non-null PNDSP
        /// property switches the slip match from ShipTo to CurrAcc for the two slip tables, while
        /// collections always match on CurrAcc. For example, 2 + 1 + 3 = 6 gives the documents tile
        /// " (6)".
        /// </summary>
        private int GetSlipsCountString() //belgeler
        {
            int _cnt = 0;
            string _field="ShipTo";
            if (Application.Current.Properties["PNDSP"] != null) {   _field = "CurrAcc";   }
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from EProductSlip where Company = {0} and " + _field + " = {1}  and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    _cnt = _query.GetValueInt32(0).Value;
                }
            }
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from EOrderSlip where Company = {0} and " + _field + " = {1}  and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    _cnt = _cnt + _query.GetValueInt32(0).Value;
                }
            }
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from ECollection where Company = {0} and CurrAcc = {1} and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    _cnt = _cnt + _query.GetValueInt32(0).Value;
                }
            }
            return _cnt;
        }

        /// <summary>
        /// Unsent proposals not marked deleted for the CST account in the ACMP company.
        /// </summary>
        private int GetProposalCountString()
        {
            int _cnt = 0;
            using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                    string.Format("select count(*) as ln from Proposal " +
                    " where Company = {0} and CurrentAccount = {1}"
                    + " and IsSend = 0 and IsDeleted = 0"
                    , (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["CST"] as NSCurrAcc).OID)))
            {
                if (_query.Read())
                {
                    _cnt = _query.GetValueInt32(0).Value;
                }
            }
            return _cnt;
        }

        /// <summary>
        /// Rebuilds menuItems in a fixed order: timer, sales and collection tiles, MDO tiles,
        /// receipt, skip-visit or work-order tiles, duties, surveys, documents, proposals, notes
        /// and location. That order is the display order within each list.
        /// </summary>
        private void PrepareModulItems()
        {
            menuItems.Clear();

            // Set when P0971 is on and RouteDef has no row dated today for this account. It then
            // hides the six sales-document tiles but leaves the collection tile in place.
            bool _hasdayvisit = false;

            if (ParamHelper.GetBoolParameterValue("P0971") && !AppVALVIVIO.odService.IsRecordExists("RouteDef", string.Format(" RDate = '{0}' and CurrAcc = {1}", string.Format("{0:yyyy-MM-dd}", DateTime.Today), currAcc.OID)))
            {
                _hasdayvisit = true;
            }

            // New-point accounts get the order tile only with P0523 and the other document tiles
            // only with P0524.
            bool _isnpcust = currAcc.IsNewPoint();

            // Any VDSRD value other than "Y", including null, produces the full menu. "Y" switches
            // to the reduced menu further down.
            if (Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
            {
                // Timer tile placed first in the side list at 40 units high, with an empty title
                // until UpdateTimer fills it.
                timeritem = new npMenuItem { Id = 9999, Title = "", ImageName = "", BackGroundColor = Color.FromHex("#546E7A"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 40 };
                menuItems.Add(timeritem);

                // Accounts locked for all operations and potential customers get neither sales nor
                // collection tiles.
                if (currAcc.LockType != enumCurrAccLockType.LockAllOperations && currAcc.Type != enumCurrAccType.PotentialCustomer)
                {
                    if (_hasdayvisit == false)
                    {
                        // An invoice lock hides only the sales-document tiles. The collection tile
                        // is decided separately below.
                        if (currAcc.LockType != enumCurrAccLockType.LockInvoceOperations)
                        {
                            // Each document tile is hidden when its authorization parameter equals
                            // "01". Its title carries the unsent count suffix from the matching
                            // count method.
                            if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "01")
                            {
                                if (_isnpcust == false || (_isnpcust == true && (ParamHelper.GetBoolParameterValue("P0523"))))
                                    menuItems.Add(new npMenuItem { Id = 10, Title = AppLocalization.LBL_SALESORDER + GetOrderCountString(), ImageName = "ic_itm_shopping.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                            }

                            if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01")
                            {
                                if (_isnpcust == false || (_isnpcust == true && (ParamHelper.GetBoolParameterValue("P0524"))))
                                    menuItems.Add(new npMenuItem { Id = 20, Title = AppLocalization.LBL_SALESINVOICE + GetInvoiceCountString(), ImageName = "ic_itm_case.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                            }
                            if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01")
                            {
                                if (_isnpcust == false || (_isnpcust == true && (ParamHelper.GetBoolParameterValue("P0524"))))
                                    menuItems.Add(new npMenuItem { Id = 30, Title = AppLocalization.LBL_SALESWAYBILL + GetWaybillCountString(), ImageName = "ic_itm_truck.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                            }
                            if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCUSTOMERRETURN) != "01")
                            {
                                if (_isnpcust == false || (_isnpcust == true && (ParamHelper.GetBoolParameterValue("P0524"))))
                                    menuItems.Add(new npMenuItem { Id = 40, Title = AppLocalization.LBL_RETURNFROMCUSTOMER + GetReturnCountString(), ImageName = "ic_itm_return.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                            }
                            // P2008 controls the purchase-return tile and the P0542 flag controls
                            // the exchange tile. Both use the same new-point rule as the other
                            // documents.
                            if (ParamHelper.GetStringParameterValue("P2008") != "01")
                            {
                                if (_isnpcust == false || (_isnpcust == true && (ParamHelper.GetBoolParameterValue("P0524"))))
                                    menuItems.Add(new npMenuItem { Id = 41, Title = "Alıştan İade", ImageName = "ic_itm_return.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                            }
                            if (ParamHelper.GetBoolParameterValue("P0542"))
                            {
                                if (_isnpcust == false || (_isnpcust == true && (ParamHelper.GetBoolParameterValue("P0524"))))
                                    menuItems.Add(new npMenuItem { Id = 42, Title = "Birebir Değişim", ImageName = "ic_itm_case.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                            }
                        }
                    }
                    // A collection lock, or PRM_AUTCOLLECTION equal to "01", removes the
                    // collection tile.
                    if (currAcc.LockType != enumCurrAccLockType.LockCollectionOperations)
                    {
                        if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01")
                            menuItems.Add(new npMenuItem { Id = 50, Title = AppLocalization.LBL_COLLECTION + GetCollectionCountString(), ImageName = "ic_itm_payment.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                    }
                }
                // Work-order MDOs are read through WorkOrderMDO for this work order in Priority
                // order. WGroup is read from column 13 of the joined row.
                if (woOrder != null)
                {
                    Color _pgcolor;

                    // Ids count up from 9800 so that the tap handler routes these tiles to the MDO
                    // branch.
                    int i = 9800;
                    using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                        @"select mdo.*, womdo.WGroup from MDO mdo, WorkOrderMDO womdo 
                            where mdo.OID = womdo.MDO
                              and womdo.WorkOrder = '{0}'
                            order by womdo.Priority "
                        , woOrder.OID)))
                    {
                        while (_query.Read())
                        {
                            string _headertitle = "";
                            // A true value in column 5 prefixes the title with "(*) ".
                            if (_query.GetValueBool(5).Value) { _headertitle = "(*) "; }
                            _pgcolor = Color.FromHex("#84A8C3");
                            if (AppVALVIVIO.odService.HasAvailableDataForMDO(currAcc, _query.GetValueInt32(0).Value)) { _pgcolor = Color.FromHex("#2E7D32"); }
                            // Each tile keeps the MDO id, the form type from column 10, the link
                            // from column 11 and its group, and is also added to MDOPages for the
                            // rule check.
                            var mr = new npMenuItem { Id = i, MDO = _query.GetValueInt32(0).Value, Title = _headertitle + _query.GetValueString(2), ImageName = "ic_itm_mdo.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true, FormType = _query.GetValueInt32(10).Value, Link = _query.GetValueString(11), WGroup = _query.GetValueString(13) };
                            menuItems.Add(mr);
                            MDOPages.Add(mr);
                            i++;
                        }
                    }
                }
                else
                {
                    // Without a work order, MDOs come from the account's MDOCurrAcc links and each
                    // tile gets a completion colour and up to two extra text lines.
                    int i = 9800;
                    var _visitck = "";

                    //gov visit
                    if (Convert.ToString(Application.Current.Properties["2GOVISIT"]) == "X") { _visitck = " or Type = 16 "; }

                    // Keeps MDOs of the current company or with no company, drops titles starting
                    // with "||" and sorts by title.
                    using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                        @"select * from MDO 
                          where (Company is null or Company = {0})
                            and Title not like '||%'
                            and (OID in (select MDO from MDOCurrAcc where CurrAcc = {1}) {2}) order by Title "
                        , (Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc.OID, _visitck)))
                    {
                        while (_query.Read())
                        {
                            string _headertitle = "";
                            if (_query.GetValueBool(5).Value) { _headertitle = "(*) "; } // isrequired ise
                            // Decides between the green (done) and blue tile colour.
                            bool _isdone = false;
                            // A single-record MDO is done as soon as any of its EMDODataMaster
                            // rows for the account has Latitude other than -1.
                            if (!AppVALVIVIO.odService.IsMDOMultipleRecordAllowd(_query.GetValueInt32(0).Value))
                            {
                                using (IDbQuery _query3 = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select * from MDO 
                          where OID =  " + Convert.ToString(_query.GetValueInt32(0)) + @"
                                and OID in (select MDO from EMDODataMaster where Latitude <> -1 and CurrAcc = {0}) ", currAcc.OID)))
                                {
                                    while (_query3.Read())
                                    {
                                        _isdone = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {

                                // For multi-record MDOs, the first column of every data row for
                                // this MDO, account and company is collected. The MDO is done only
                                // if every row passes the Latitude test. The loop stops at the
                                // first row that fails, and with no rows the result stays false.
                                // For example, with rows A and B, if A passes and B fails, the
                                // tile stays blue.
                                List<String> _visitmdoid = new List<String>();

                                // The CurrAcc condition gets its "=" operator from the argument,
                                // so the filled text reads "CurrAcc =" followed by the CST account
                                // OID.
                                using (IDbQuery _queryvisits = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select * from EMDODataMaster 
                          where MDO = {0} 
                          and CurrAcc {1} 
                          and Company = {2} " ,
                          _query.GetValueInt32(0), "="+(Application.Current.Properties["CST"] as NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                                {
                                    while (_queryvisits.Read())
                                    {
                                        _visitmdoid.Add(_queryvisits.GetValueString(0));

                                    }
                                }

                                if (_visitmdoid.Count > 0)
                                {

                                    for (int qi = 0; qi < _visitmdoid.Count; qi++)
                                    {
                                        _isdone = false;
                                        //use primary key 
                                        using (IDbQuery _query3 = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select * from MDO 
                          where OID =  " + Convert.ToString(_query.GetValueInt32(0)) + @"
                                and OID in (select MDO from EMDODataMaster where Latitude <> -1 and CurrAcc = {0} and OID='{1}' ) ", currAcc.OID, _visitmdoid[qi])))
                                        {
                                            while (_query3.Read())
                                            {
                                                _isdone = true;
                                                break;
                                            }
                                        }
                                        if (_isdone == false)
                                        {
                                            break;
                                        }
                                    }
                                }


                                // The key list is cleared and released once the check is finished.
                                _visitmdoid.Clear();
                                _visitmdoid = null;
                            }

                            //line 1 dispatch 
                            var _line1 = "";
                            var _line2 = "";
                            if (!string.IsNullOrEmpty(_query.GetValueString(13)))
                            {
                                var user = Application.Current.Properties["USR"] as NSUser;
                                // Column 13 holds Base64 text that the IDeCompression service
                                // turns back into a SQL template. Empty results are skipped.
                                var m_link1 = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(_query.GetValueString(13)));
                                if (!string.IsNullOrEmpty(m_link1))
                                {
                                    // Backticks become single quotes, #MDO becomes this MDO's id,
                                    // and text values pass through SqlText. The first column of
                                    // the first returned row becomes Line1, the second label in
                                    // ActionTemplate.
                                    string m_link = m_link1.Replace("`", "'");
                                    m_link =
                                         m_link.Replace("#USERID#", user.OId.ToString()).Replace("#USERNAME", SqlText(user.UserName))
                                           .Replace("#MDO", Convert.ToString(_query.GetValueInt32(0)))
                                           .Replace("#COMPANYID", (Application.Current.Properties["ACMP"] as NSCompany).OID.ToString())
                                           .Replace("#BRANCHID", (Application.Current.Properties["ABCH"] as NSBranch).OID.ToString())
                                           .Replace("#CURRACCID#", currAcc.OID.ToString())
                                          .Replace("#CURRACCCODE#", SqlText(currAcc.Code))
                                           .Replace("#CURRACCCODE1#", SqlText(currAcc.CustomCode1))
                                           .Replace("#CURRACCCODE2#", SqlText(currAcc.CustomCode2))
                                           .Replace("#CURRACCCODE3#", SqlText(currAcc.CustomCode3))
                                           .Replace("#CURRACCCODE4#", SqlText(currAcc.CustomCode4));

                                    using (IDbQuery _query3 = AppVALVIVIO.dbService.database.CreateQuery(m_link))
                                    {
                                        if (_query3.Read())
                                        {
                                            _line1 = _query3.GetValueString(0);
                                        }
                                    }
                                }
                            }
                            //line 2 dispatch 
                            if (!string.IsNullOrEmpty(_query.GetValueString(14)))
                            {
                                // Same steps for column 14; the result becomes Line2, the third
                                // label.
                                var user = Application.Current.Properties["USR"] as NSUser;
                                var m_link1 = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(_query.GetValueString(14)));
                                if (!string.IsNullOrEmpty(m_link1))
                                {
                                    string m_link = m_link1.Replace("`", "'");
                                    m_link =
                                         m_link.Replace("#USERID#", user.OId.ToString()).Replace("#USERNAME", SqlText(user.UserName))
                                           .Replace("#MDO", Convert.ToString(_query.GetValueInt32(0)))
                                           .Replace("#COMPANYID", (Application.Current.Properties["ACMP"] as NSCompany).OID.ToString())
                                           .Replace("#BRANCHID", (Application.Current.Properties["ABCH"] as NSBranch).OID.ToString())
                                           .Replace("#CURRACCID#", currAcc.OID.ToString())
                                          .Replace("#CURRACCCODE#", SqlText(currAcc.Code))
                                           .Replace("#CURRACCCODE1#", SqlText(currAcc.CustomCode1))
                                           .Replace("#CURRACCCODE2#", SqlText(currAcc.CustomCode2))
                                           .Replace("#CURRACCCODE3#", SqlText(currAcc.CustomCode3))
                                           .Replace("#CURRACCCODE4#", SqlText(currAcc.CustomCode4));

                                    using (IDbQuery _query3 = AppVALVIVIO.dbService.database.CreateQuery(m_link))
                                    {
                                        if (_query3.Read())
                                        {
                                            _line2 = _query3.GetValueString(0);
                                        }
                                    }
                                }
                            }

                            // Blue by default and green when the MDO counts as done.
                            Color _pgcolor = Color.FromHex("#5DA7DB");
                            if (_isdone) { _pgcolor = Color.FromHex("#27AE60"); }
                            // The title carries the "(*) " prefix when it applies, and Line1 and
                            // Line2 hold the query results or stay "".
                            menuItems.Add(new npMenuItem { Id = i, MDO = _query.GetValueInt32(0), Title = _headertitle + _query.GetValueString(2), ImageName = "ic_itm_mdo.png", BackGroundColor = _pgcolor, TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true, FormType = _query.GetValueInt32(10).Value, Link = _query.GetValueString(11), Line1 = _line1, Line2 = _line2 });
                            i++;
                        }
                    }
                }

                // P0440 set to "02" adds the receipt-print tile, handled by Id 51.
                if (ParamHelper.GetStringParameterValue("P0440") == "02")
                {
                    menuItems.Add(new npMenuItem { Id = 51, Title = "Makbuz Basım", ImageName = "ic_duty.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });
                }

                // Skip-visit appears only outside a work order. The result and comments tiles
                // appear only inside one, in the side list at 160 units high.
                if (woOrder == null)
                    menuItems.Add(new npMenuItem { Id = 60, Title = AppLocalization.LBL_VISITPASS, ImageName = "ic_itm_visibleoff.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });

                if (woOrder != null)
                    menuItems.Add(new npMenuItem { Id = 132, Title = AppLocalization.LBL_WORKORDERRESULT, ImageName = "ic_itm_duty.png", BackGroundColor = Color.FromHex("#4CAF50"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });   // durumu giriyoruz

                if (woOrder != null)
                    menuItems.Add(new npMenuItem { Id = 128, Title = AppLocalization.LBL_COMMENTS, ImageName = "ic_itm_note.png", BackGroundColor = Color.FromHex("#4CAF50"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });

                // The duty tile appears when any active duty exists. The badge shows the
                // unanswered count only when it is positive: with 3 active duties and 0
                // unanswered, the title has no suffix.
                int dutycnt = GetDutyCountString();
                if (GetAvDutyCountString() > 0)
                {
                    var strcnt = "";
                    if (dutycnt > 0) { strcnt = " (" + dutycnt.ToString() + ")"; }
                    menuItems.Add(new npMenuItem { Id = 100, Title = AppLocalization.LBL_DUTIES + strcnt, ImageName = "ic_itm_duty.png", BackGroundColor = Color.FromHex("#F58448"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                }
                // The survey tile uses the same pattern: it appears when the availability count is
                // positive, and the badge shows the second count when positive.
                int svcnt = GetSurveyCountString();
                if (GetAvSurveyCountString() > 0)
                {
                    var strcnt = "";
                    if (svcnt > 0) { strcnt = " (" + svcnt.ToString() + ")"; }
                    menuItems.Add(new npMenuItem { Id = 101, Title = AppLocalization.LBL_SURVEY + strcnt, ImageName = "ic_survey.png", BackGroundColor = Color.FromHex("#F58448"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                }
                // The documents tile needs at least one of the five document parameters to differ
                // from "01" and at least one pending record.
                if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCUSTOMERRETURN) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01")
                {
                    int _cnt = GetSlipsCountString();
                    if (_cnt > 0)
                    {
                        var _cntstr = "";
                        _cntstr = " (" + _cnt.ToString() + ")";
                        menuItems.Add(new npMenuItem { Id = 105, Title = AppLocalization.LBL_DOCUMENTS + _cntstr, ImageName = "ic_itm_docs.png", BackGroundColor = Color.FromHex("#009688"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                    }
                }

                // With P0558 on, the proposals tile is always added, even with zero proposals. The
                // count suffix is added only when positive.
                if(ParamHelper.GetBoolParameterValue("P0558"))
                {
                    int _prcnt = GetProposalCountString();
                    var _prstr = "";
                    if (_prcnt > 0)
                    {
                        _prstr = " (" + _prcnt.ToString() + ")";
                    }
                    menuItems.Add(new npMenuItem { Id = 209, Title = AppLocalization.LBL_PROPOSALS + _prstr, ImageName = "ic_record_voice_over.png", BackGroundColor = Color.FromHex("#009688"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                }

                // The notes title starts with "(*)" when any old notes exist and ends with the
                // unsent count. For example, 2 old notes and 1 unsent note give "(*)" + label + "
                // (1)".
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_AUTVISITNOTE))
                {
                    int totalcnt = GetVisitNoteTotalCountString();
                    var stotalcnt = "";
                    if (  totalcnt > 0) { stotalcnt =   "(*)" ;  }

                    menuItems.Add(new npMenuItem { Id = 110, Title = stotalcnt +AppLocalization.LBL_CUSTOMERNOTES + GetVisitNoteCountString(), ImageName = "ic_itm_note.png", BackGroundColor = Color.FromHex("#04ACAD"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });

                }

                // A location is known when both account coordinates are non-null and non-zero, or
                // when any ECurrAccLocation row exists for the account. The tile is green with "
                // OK!" when a location is known and red otherwise.
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_AUTLOCATION))
                {
                    bool _haslocation = false;
                    if (currAcc.Latitude != null && currAcc.Longitude != null && currAcc.Latitude != 0 && currAcc.Longitude != 0)
                    {
                        double? _lt = currAcc.Latitude.Value;
                        double? _lg = currAcc.Longitude.Value;
                        _haslocation = true;
                    }
                    if (!_haslocation)
                    {
                        using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                            string.Format("select Latitude, Longitude from ECurrAccLocation where CurrAcc = {0}", currAcc.OID)))
                        {
                            if (_query.Read())
                            {
                                _haslocation = true;
                                double? _lt = _query.GetValueDouble(0).Value;
                                double? _lg = _query.GetValueDouble(1).Value;
                            }
                        }
                    }

                    // LocationUrl stays null, and IsHasLocation false keeps the map image of
                    // ActionBigTemplate hidden either way.
                    string _image = null;

                    var bcolor = "#EF345C";
                    var btxt = "";

                    if (_haslocation)
                    {
                        bcolor = "#29cf66";
                        btxt = " OK!";
                    }
                    menuItems.Add(new npMenuItem
                    {
                        Id = 120,
                        Title = AppLocalization.LBL_LOCATION + btxt,
                        ImageName = "ic_itm_pin.png",
                        BackGroundColor = Color.FromHex(bcolor),
                        TextColor = Color.White,
                        AdditionalInt = 1,
                        IsHasLocation = false,
                        IsHasLocationL = true,
                        LocationUrl = _image,
                        Height = 160
                    });
                }
            }
            else
            {
                // Reduced menu for VDSRD "Y": no timer, sales or collection tiles, and no
                // completion colours, line texts or 2GOVISIT widening. The MDO rows come without
                // an ORDER BY.
                int i = 9800;
                using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                    @"select * from MDO 
                      where (Company is null or Company = {0}) 
                        and Title not like '||%' 
                        and OID in (select MDO from MDOCurrAcc where CurrAcc = {1}) "
                    , (Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc.OID)))
                {
                    while (_query.Read())
                    {
                        menuItems.Add(new npMenuItem
                        {
                            Id = i,
                            MDO = _query.GetValueInt32(0).Value,
                            Title = _query.GetValueString(2),
                            ImageName = "ic_itm_mdo.png",
                            BackGroundColor = Color.FromHex("#84A8C3"),
                            TextColor = Color.White,
                            AdditionalInt = 0,
                            IsHasLocation = false,
                            IsHasLocationL = true,
                            FormType = _query.GetValueInt32(10).Value,
                            Link = _query.GetValueString(11)
                        });
                        i++;
                    }
                }

                // Duty, survey and documents tiles follow the same rules as in the full menu.
                int dutycnt = GetDutyCountString();
                if (GetAvDutyCountString() > 0)
                {
                    var strcnt = "";
                    if (dutycnt > 0) { strcnt = " (" + dutycnt.ToString() + ")"; }
                    menuItems.Add(new npMenuItem { Id = 100, Title = AppLocalization.LBL_DUTIES + strcnt, ImageName = "ic_itm_duty.png", BackGroundColor = Color.FromHex("#F58448"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                }
                int svcnt = GetSurveyCountString();
                if (GetAvSurveyCountString() > 0)
                {
                    var strcnt = "";
                    if (svcnt > 0) { strcnt = " (" + svcnt.ToString() + ")"; }
                    menuItems.Add(new npMenuItem { Id = 101, Title = AppLocalization.LBL_SURVEY + strcnt, ImageName = "ic_survey.png", BackGroundColor = Color.FromHex("#F58448"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                }
                if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCUSTOMERRETURN) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01")
                {
                    int _cnt = GetSlipsCountString();
                    if (_cnt > 0)
                    {
                        var _cntstr = "";
                        _cntstr = " (" + _cnt.ToString() + ")";
                        menuItems.Add(new npMenuItem { Id = 105, Title = AppLocalization.LBL_DOCUMENTS + _cntstr, ImageName = "ic_itm_docs.png", BackGroundColor = Color.FromHex("#009688"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                    }
                }
                // Notes tile without the old-notes "(*)" prefix.
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_AUTVISITNOTE))
                {
                    menuItems.Add(new npMenuItem { Id = 110, Title = AppLocalization.LBL_CUSTOMERNOTES + GetVisitNoteCountString(), ImageName = "ic_itm_note.png", BackGroundColor = Color.FromHex("#04ACAD"), TextColor = Color.White, AdditionalInt = 1, IsHasLocation = false, IsHasLocationL = true, Height = 160 });
                }

                // The location tile is added only when a location is known. There is no red
                // variant in this menu.
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_AUTLOCATION))
                {
                    bool _haslocation = false;
                    if (currAcc.Latitude != null && currAcc.Longitude != null && currAcc.Latitude != 0 && currAcc.Longitude != 0)
                    {
                        double? _lt = currAcc.Latitude.Value;
                        double? _lg = currAcc.Longitude.Value;
                        _haslocation = true;
                    }
                    if (!_haslocation)
                    {
                        using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(
                            string.Format("select Latitude, Longitude from ECurrAccLocation where CurrAcc = {0}", currAcc.OID)))
                        {
                            if (_query.Read())
                            {
                                _haslocation = true;
                                double? _lt = _query.GetValueDouble(0).Value;
                                double? _lg = _query.GetValueDouble(1).Value;
                            }
                        }
                    }
                    string _image = null;

                    var bcolor = "#EF345C";
                    if (_haslocation)
                    {
                        bcolor = "#29cf66";
                        menuItems.Add(new npMenuItem
                        {
                            Id = 120,
                            Title = AppLocalization.LBL_LOCATION,
                            ImageName = "ic_itm_pin.png",
                            BackGroundColor = Color.FromHex(bcolor),
                            TextColor = Color.White,
                            AdditionalInt = 1,
                            IsHasLocation = false,
                            IsHasLocationL = true,
                            LocationUrl = _image,
                            Height = 160
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when there is no work order or when its MDOAssignmentRule is none of 0, 1,
        /// 2 or 10. Every rule counts EMDODataMaster rows whose VisitID equals the work-order OID,
        /// over the MDO tiles collected in MDOPages.
        /// </summary>
        public bool CheckDataObjectRule()
        {
            bool _rslt = true;
            // Rule 0 requires at least one row for each MDO tile. The first MDO with none makes
            // the result false.
            if (woOrder != null)
                if (woOrder.MDOAssignmentRule == 0) //ALL in same visit
                {
                    _rslt = true;
                    foreach (npMenuItem np in MDOPages)
                    {
                        using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                            @"select count(*) from EMDODataMaster where VisitID = '{0}' and MDO = {1}"
                            , woOrder.OID, np.MDO)))
                        {
                            if (_query.Read())
                            {
                                int cnt = _query.GetValueInt32(0).Value;
                                if (cnt == 0) { return false; }
                            }
                        }
                    }
                }
                else if (woOrder.MDOAssignmentRule == 1)
                { //only one
                    _rslt = true;
                    // Collects each distinct WGroup once, in first-seen order, so that each group
                    // is queried a single time.
                    List<string> _groups = new List<string>();
                    foreach (npMenuItem np in MDOPages)
                    {
                        if (_groups.IndexOf(np.WGroup) == -1) { _groups.Add(np.WGroup); }
                    }

                    for (int i = 0; i < _groups.Count; i++)
                    {
                        var mdoids = "";
                        foreach (npMenuItem np in MDOPages)
                        {
                            if (np.WGroup == _groups[i]) { mdoids = mdoids + np.MDO.ToString() + ","; }
                        }
                        // Closes the trailing comma of the IN list. For example, MDOs 12 and 15 in
                        // one group give "12,15,-99", and a group's list is never left empty.
                        mdoids = mdoids + "-99";
                        using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                            @"select count(*) from EMDODataMaster where VisitID = '{0}' and MDO in ({1})"
                            , woOrder.OID, mdoids)))
                        {
                            if (_query.Read())
                            {
                                int cnt = _query.GetValueInt32(0).Value;
                                // A group passes with any number of rows above zero. A group with
                                // none ends the check as false.
                                if (cnt > 0) { continue; } else { return false; }
                            }
                        }
                    }
                }
                else if (woOrder.MDOAssignmentRule == 2)
                { //different visit
                    _rslt = true;
                    // Rule 2 applies the same per-MDO test as rule 0: every MDO needs at least one
                    // row.
                    foreach (npMenuItem np in MDOPages)
                    {
                        using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                            @"select count(*) from EMDODataMaster where VisitID = '{0}' and MDO = {1}"
                            , woOrder.OID, np.MDO)))
                        {
                            if (_query.Read())
                            {
                                int cnt = _query.GetValueInt32(0).Value;
                                if (cnt > 0) { _rslt = true; continue; } else { return false; }
                            }
                        }
                    }
                }
                else if (woOrder.MDOAssignmentRule == 10)
                { //Same screen 1 or more
                    _rslt = true;
                    // Rule 10 needs exactly one row per group: a count of 1 passes, while 0 or 2
                    // fails.
                    List<string> _groups = new List<string>();
                    foreach (npMenuItem np in MDOPages)
                    {
                        if (_groups.IndexOf(np.WGroup) == -1) { _groups.Add(np.WGroup); }
                    }

                    for (int i = 0; i < _groups.Count; i++)
                    {
                        var mdoids = "";
                        foreach (npMenuItem np in MDOPages)
                        {
                            if (np.WGroup == _groups[i]) { mdoids = mdoids + np.MDO.ToString() + ","; }
                        }
                        mdoids = mdoids + "-99";
                        using (IDbQuery _query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
                            @"select count(*) from EMDODataMaster where VisitID = '{0}' and MDO in ({1})"
                            , woOrder.OID, mdoids)))
                        {
                            if (_query.Read())
                            {
                                int cnt = _query.GetValueInt32(0).Value;
                                if (cnt > 0)
                                {
                                    // Reads the same column again, so the value is unchanged
                                    // before the greater-than-one test.
                                    cnt = _query.GetValueInt32(0).Value;
                                    if (cnt > 1) { return false; }
                                    continue;
                                }
                                else { return false; }
                            }
                        }
                    }
                }
            // True when every applicable check passed.
            return _rslt;
        }

        /// <summary>
        /// Refreshes the timer tile from the hosting pgCurrAcc's visit start time. It also writes
        /// the elapsed whole minutes back to the page's TotalMinute. Nothing changes while the page
        /// has no visit info or the timer tile does not exist.
        /// </summary>
        public void UpdateTimer()
        {
            tmr1++;
            if (currAccPage != null)
            {
                if ((currAccPage as pgCurrAcc).npvisitinfo != null)
                {
                    if (timeritem != null)
                    {
                        DateTime currdt = DateTime.Now;
                        DateTime startdt = (currAccPage as pgCurrAcc).npvisitinfo.StartDate;
                        TimeSpan td = currdt.Subtract(startdt);
                        // No zero padding, and Hours leaves out whole days: 1 h 5 min 9 s shows as
                        // "1:5:9".
                        timeritem.Title = string.Format("{0}:{1}:{2}", td.Hours, td.Minutes, td.Seconds);
                        (currAccPage as pgCurrAcc).TotalMinute = (int)td.TotalMinutes;
                        // The colour is reset on each call, so the tile is red only while the
                        // estimated end has passed.
                        timeritem.BackGroundColor = Color.FromHex("#546E7A");
                        try
                        {
                            if ((currAccPage as pgCurrAcc).estimatedminend != null)
                            {
                                // Estimated end is the start plus estimatedminend minutes, moved
                                // onto today's date with the same time of day. For example, a
                                // start of 10:00:00 plus 45 minutes gives 10:45:00 today, and
                                // after that the tile turns red.
                                var estimateddt = startdt.AddMinutes((double)(currAccPage as pgCurrAcc).estimatedminend.Value);
                                estimateddt = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, estimateddt.Hour, estimateddt.Minute, estimateddt.Second);
                                // Any exception in the estimate is discarded, which leaves the
                                // default colour set above.
                                if (DateTime.Now > estimateddt)
                                {
                                    timeritem.BackGroundColor = Color.FromHex("#D32F2F");
                                }
                            }
                        }
                        catch { };
                    }
                }
            }
        }

        /// <summary>
        /// Row for the compact list: a 48-unit icon on the left and three stacked labels, bound by
        /// name to Title, Line1 and Line2 of the tile.
        /// </summary>
        public class ActionTemplate : ViewCell
        {
            public ActionTemplate()
            {
                StackLayout layout = new StackLayout
                {
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                // The default blue here is replaced by the BackGroundColor binding set below.
                StackLayout innerValuesLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                innerValuesLayout.Padding = new Thickness(0, 0, 0, 0);
                innerValuesLayout.Spacing = 0;
                innerValuesLayout.BackgroundColor = Color.FromHex("#5DA7DB");

                Label _label = new Label
                {
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };

                Label _label1 = new Label
                {
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };

                Label _label2 = new Label
                {
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };

                Image _image = new Image
                {
                    WidthRequest = 48,
                    HeightRequest = 48,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };

                // Bindings use npMenuItem property names as paths, and a path that does not match
                // leaves the target at its default without throwing.
                _image.SetBinding(Image.SourceProperty, "ImageName");

                _label.SetBinding(Label.TextProperty, "Title");
                _label1.SetBinding(Label.TextProperty, "Line1");
                _label2.SetBinding(Label.TextProperty, "Line2");

                innerValuesLayout.SetBinding(VisualElement.BackgroundColorProperty, "BackGroundColor");

                layout.BackgroundColor = Color.Transparent;
                innerValuesLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                // The icon goes first, so it sits at the start of the horizontal row, with the
                // text column beside it.
                innerValuesLayout.Children.Add(_image);

                innerValuesLayout.Children.Add(new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Children = {
                    _label,   _label1,   _label2
                }
                });

                layout.Children.Add(innerValuesLayout);
                // Padding of 1 on each side leaves a thin transparent gap between tiles, since the
                // list shows no separators.
                layout.Padding = new Thickness(1, 1, 1, 1);
                layout.HorizontalOptions = LayoutOptions.FillAndExpand;
                layout.VerticalOptions = LayoutOptions.Fill
                                         ;
                View = layout;
            }
        }

        /// <summary>
        /// Row for the tall list: an icon above a centred title on the bound colour, with an
        /// optional full-size map image underneath.
        /// </summary>
        public class ActionBigTemplate : ViewCell
        {
            public ActionBigTemplate()
            {
                StackLayout layout = new StackLayout
                {
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                
                StackLayout innerValuesLayout = new StackLayout { Orientation = StackOrientation.Vertical };
                innerValuesLayout.Padding = new Thickness(0, 0, 0, 0);
                innerValuesLayout.Spacing = 0;

                innerValuesLayout.SetBinding(VisualElement.BackgroundColorProperty, "BackGroundColor");

                Label _label = new Label
                {
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };

                Image _image = new Image
                {
                    WidthRequest = 64,
                    HeightRequest = 64,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start
                };
 
                // The map image is visible through IsHasLocation and takes its source from
                // LocationUrl. Every tile built in PrepareModulItems sets IsHasLocation to false.
                Image _image2 = new Image
                {
                    Aspect = Aspect.AspectFill,
                    BackgroundColor =Color.Black,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    IsVisible = true
                };

                _image2.SetBinding(VisualElement.IsVisibleProperty, "IsHasLocation");
                _image2.SetBinding(Image.SourceProperty, "LocationUrl");

                _image.SetBinding(Image.SourceProperty, "ImageName");
                // The icon's visibility follows the tile's HasImage value.
                _image.SetBinding(VisualElement.IsVisibleProperty, "HasImage");
               
                _label.SetBinding(Label.TextProperty, "Title");
                _label.SetBinding(Label.TextColorProperty, "TextColor");

                layout.BackgroundColor = Color.Transparent;
                innerValuesLayout.VerticalOptions = LayoutOptions.FillAndExpand;

                innerValuesLayout.Children.Add(_image);
                innerValuesLayout.Children.Add(_label);

                // The icon-and-title panel follows IsHasLocationL, which every tile built in
                // PrepareModulItems sets to true.
                innerValuesLayout.SetBinding(VisualElement.IsVisibleProperty, "IsHasLocationL");

                layout.Children.Add(innerValuesLayout); 
                layout.Children.Add(_image2);
                layout.Padding = new Thickness(1,1,1,1);

                layout.HorizontalOptions = LayoutOptions.FillAndExpand;
                layout.VerticalOptions = LayoutOptions.Fill;

                // Binding Height, together with HasUnevenRows on the list, gives the 40-unit timer
                // row and the 160-unit side tiles.
                layout.SetBinding(VisualElement.HeightRequestProperty, "Height");

                View = layout;
            }
        }

        #endregion

    }
}

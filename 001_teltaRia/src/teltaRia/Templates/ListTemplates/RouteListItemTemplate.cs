/*
 * Builds a list cell that shows one route stop: a colored side bar, code and title, a row of
 * colored badges, distance, balance and an optional notification icon. Every visual value is bound
 * to properties of the bound npRouteListItem. OnBindingContextChanged fills those properties once
 * per item, either from a shipment list in pending-dispatch mode or from a balance lookup plus a
 * local summary query. When the ROUTENOTIFI flag is on, OnAppearing and OnDisappearing attach and
 * detach a tap handler on the notification icon that lists the item's notifications in an action
 * sheet.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using mobileNSCoreLib.Helpers;
using Xamarin.Essentials;
using Acr.UserDialogs;
using teltaRia.Pages;
using teltaRia.Core.Helpers;
using teltaRia.Resx;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.UI;

namespace teltaRia.Templates.ListTemplates
{
    /// <summary>
    /// Binding-driven cell. Its constructor only builds views and bindings, and all badge data
    /// comes from the item properties set in OnBindingContextChanged.
    /// </summary>
    public class RouteListItemTemplate : ViewCell
    {
        /// <summary>
        /// Created lazily on the first appearance while ROUTENOTIFI is on, then reused on later
        /// appearances of the same cell.
        /// </summary>
        private TapGestureRecognizer tapGestureRecognizer;
        /// <summary>
        /// Kept as a field, unlike the other views, so the appearing and disappearing overrides can
        /// add and remove the tap recognizer on it.
        /// </summary>
        private Image imgnotify;
        public RouteListItemTemplate()
        {
            Label lblCode = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
            Label lblTitle = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) };
            Label lblRemainDistance = new Label { TextColor = Colors.LightGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };
            Label lblBalance = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), HorizontalOptions = LayoutOptions.End, HorizontalTextAlignment = TextAlignment.End };
            // Narrow vertical bar at the left edge. Its color comes from BoxColor, which
            // OnBindingContextChanged sets from the visit state.
            BoxView boxColor = new BoxView { WidthRequest = 6, HeightRequest = 72, VerticalOptions = LayoutOptions.FillAndExpand };
            Label eSalesOrder = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.LightSkyBlue, TextColor = Color.Black };
            Label eInvoice = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.Tomato, TextColor = Color.White };
            Label eWaybill = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.Khaki, TextColor = Color.White };
            // Fixed-text badge. Only its visibility is bound, to HasLoadingSlip, which is set only
            // when the LOADINGSLIP property is true.
            Label eTeslim = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.FromHex("#EC407A"), TextColor = Color.White, Text = "TESLİM" };
            Label eReturn = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.MediumPurple, TextColor = Color.White };
            Label eCollection = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.Green, TextColor = Color.White };
            Label eSkip = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.HotPink, TextColor = Color.White };
            // Fixed-text badge whose visibility follows HasUrgent. Nothing in this class sets
            // HasUrgent, so it must arrive already set on the item.
            Label eAcil = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.FromHex("#EC407A"), TextColor = Color.White, Text = "ACİL" };
            Label eVisitTime = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
            // Text is fixed at construction from the localized appointment label, and only
            // visibility is bound.
            Label eAppinment = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.FromHex("#FFC400"), TextColor = Color.Black, Text = AppLocalization.LBL_APPOINTMENT.ToUpper() };
            Label eNote = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), BackgroundColor = Color.MediumPurple, TextColor = Color.White };

            // Each badge follows the same pattern: a Has* flag controls visibility and a matching
            // E* string supplies the text. A badge appears only after OnBindingContextChanged sets
            // both.
            lblTitle.SetBinding(Label.TextProperty, "Title");
            lblTitle.SetBinding(Label.FontAttributesProperty, "TitleFontAttribute");
            lblCode.SetBinding(Label.TextProperty, "Code");
            lblRemainDistance.SetBinding(Label.TextProperty, "FormattedDistance");
            boxColor.SetBinding(BoxView.ColorProperty, "BoxColor");
            lblBalance.SetBinding(Label.TextColorProperty, "BalanceColor");
            lblBalance.SetBinding(Label.TextProperty, "FormattedBalance");
            eSalesOrder.SetBinding(VisualElement.IsVisibleProperty, "HasSalesOrder");
            eInvoice.SetBinding(VisualElement.IsVisibleProperty, "HasSalesInvoice");
            eWaybill.SetBinding(VisualElement.IsVisibleProperty, "HasSalesWaybill");
            eReturn.SetBinding(VisualElement.IsVisibleProperty, "HasReturn");
            eCollection.SetBinding(VisualElement.IsVisibleProperty, "HasCollection");
            eNote.SetBinding(VisualElement.IsVisibleProperty, "HasNotes");
            eSkip.SetBinding(VisualElement.IsVisibleProperty, "HasSkip");
            eTeslim.SetBinding(VisualElement.IsVisibleProperty, "HasLoadingSlip");
            eVisitTime.SetBinding(Label.TextProperty, "PlannedVisitTime");
            eAcil.SetBinding(VisualElement.IsVisibleProperty, "HasUrgent");
            eAppinment.SetBinding(VisualElement.IsVisibleProperty, "HasAppointment");
            eSalesOrder.SetBinding(Label.TextProperty, "ESalesOrder");
            eInvoice.SetBinding(Label.TextProperty, "EInvoice");
            eWaybill.SetBinding(Label.TextProperty, "EWaybill");
            eReturn.SetBinding(Label.TextProperty, "EReturn");
            eCollection.SetBinding(Label.TextProperty, "ECollection");
            eNote.SetBinding(Label.TextProperty, "ENote");
            eSkip.SetBinding(Label.TextProperty, "ESkip");
            // The file source is only an initial image. The PinImg binding below replaces it once
            // a binding context is present.
            Image imgLocPin = new Image { WidthRequest = 16, HeightRequest = 16, Source = ImageSource.FromFile("ic_lpin") };
            imgnotify = new Image { WidthRequest = 32, HeightRequest = 32 };
            imgnotify.SetBinding(Image.SourceProperty, "NotifyIcon");
            imgnotify.SetBinding(VisualElement.IsVisibleProperty, "HasNotify");
            imgLocPin.SetBinding(Image.SourceProperty, "PinImg");

            // Vertical stack: the code and title on top, then a horizontal row holding the badges
            // with the pin and distance, followed by the end-aligned balance and the notify icon.
            var grid = new StackLayout { Padding = new Thickness(0, 0, 0, 0), Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center, Spacing = 2, Children = {

                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0, 0, 0, 0),
                        Spacing=0,
                        Children={lblCode,lblTitle}
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding=new Thickness(0,0,6,0),
                        Children=
                        {
                            new StackLayout
                            {
                                // Badge order here fixes on-screen order. Hidden badges take no
                                // space, so visible ones pack to the left.
                                Orientation=StackOrientation.Horizontal,
                                HorizontalOptions=LayoutOptions.FillAndExpand,
                                Children={eAppinment,eAcil,eTeslim,eSalesOrder,eInvoice,eWaybill,eReturn,eCollection,eNote,eSkip,eVisitTime,
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children={imgLocPin,lblRemainDistance}
                                    }
                                }
                            },
                            lblBalance,
                            imgnotify
                        }
                    }
            }
            };

            // Root layout: the color bar on the left and the text stack filling the rest,
            // separated by 12 units.
            View = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(0, 0, 0, 0), BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center, Spacing = 12, Children = { boxColor, grid } };
        }

        private void OnNotifyTap(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Attaches the tap handler only when the ROUTENOTIFI application property converts to
        /// true. That key must exist in Application.Current.Properties, because the dictionary
        /// indexer throws on a missing key.
        /// </summary>
        protected override void OnAppearing()
        {
            if (Convert.ToBoolean(Application.Current.Properties["ROUTENOTIFI"]))
            {
                if (tapGestureRecognizer == null)
                {
                    tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += ((s, e) =>
                    {
                        // Reads the current binding context when tapped, not when created, so a
                        // cell rebound to another item lists that item's notifications. The
                        // context must be an npRouteListItem at tap time.
                        List<NSFieldNotification> df = FieldNotificationHelper.GetAvailableNotification((BindingContext as npRouteListItem).OId, enumFieldNotificationArea.OnRouteList);
                        if (df.Count > 0)
                        {
                            // Builds a sheet with no title, an upper-cased cancel button, and one
                            // entry per notification. A null description falls back to the fixed
                            // text. The sheet is shown only when at least one notification exists.
                            var config = new ActionSheetConfig();
                            config.SetTitle(null); config.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                            foreach (NSFieldNotification ds in df)
                            {
                                config.Add(ds.Description != null ? ds.Description : "NO DESCRIPTION DEFINED", (() =>
                                {
                                }));
                            }
                            UserDialogs.Instance.ActionSheet(config);
                        };
                    });
                }
                // The recognizer is added on each appearance. OnDisappearing removes it under the
                // same ROUTENOTIFI check, so the check must give the same result on both calls for
                // the add and the remove to pair up.
                imgnotify.GestureRecognizers.Add(tapGestureRecognizer);
            }
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            // Checks the same flag as OnAppearing. When the flag is true, tapGestureRecognizer
            // must already exist, which holds if OnAppearing ran earlier with the flag true.
            if (Convert.ToBoolean(Application.Current.Properties["ROUTENOTIFI"]))
            {
                tapGestureRecognizer.Tapped -= ((s, e) =>
                {
                });
                imgnotify.GestureRecognizers.Remove(tapGestureRecognizer);
            }
            base.OnDisappearing();
        }

        /// <summary>
        /// Fills the display properties of a newly bound item. The IsBalanceCalculated flag lives
        /// on the item, so binding the same item again skips every lookup and query and keeps the
        /// values set the first time.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            npRouteListItem item = BindingContext as npRouteListItem;
            if (item != null && !item.IsBalanceCalculated)
            {
                // Set before the work begins, so the item counts as done even if a later lookup
                // throws.
                item.IsBalanceCalculated = true;
                // Pending-dispatch items take badge texts from a shipment list. All other modes
                // get balances and per-document totals from the local database.
                if (item.ItemMode == enumRouteListOpenMode.PendingDispatches)
                {
                    // A visited item turns the bar green-yellow, and an unvisited item with an
                    // uncompleted visit turns it amber. Otherwise BoxColor keeps whatever value it
                    // already had.
                    if (item.IsVisited) { item.BoxColor = Color.GreenYellow; } else { if (item.UnCompletedVisit) { item.BoxColor = Color.FromHex("#FFD600"); } }
                    List<string> lotss = AppVALVIVIO.odService.GetMainCustomerShipmentAddGrp1s(item.OId);
                    // The list index picks the badge. Entry 0 fills the order badge, 1 the invoice
                    // badge, and so on up to 5 for the skip badge. Entries past index 5 are
                    // ignored, and a 2-entry list shows only the first two badges.
                    for (int i = 0; i < lotss.Count; i++)
                    {
                        switch (i)
                        {
                            case 0:
                                item.HasSalesOrder = true;
                                item.ESalesOrder = "  " + lotss[i] + " ";
                                break;
                            case 1:
                                item.HasSalesInvoice = true;
                                item.EInvoice = " " + lotss[i] + " ";
                                break;
                            case 2:
                                item.HasSalesWaybill = true;
                                item.EWaybill = " " + lotss[i] + " ";
                                break;
                            case 3:
                                item.HasReturn = true;
                                item.EReturn = " " + lotss[i] + " ";
                                break;
                            case 4:
                                item.HasCollection = true;
                                item.ECollection = " " + lotss[i] + " ";
                                break;
                            case 5:
                                item.HasSkip = true;
                                item.ESkip = " " + lotss[i] + " ";
                                break;
                        }
                    }
                }
                else
                {
                    // Sends the item's current debit and credit with its OId and overwrites both
                    // from the returned array: index 0 becomes Debit and index 1 becomes Credit.
                    double[] currAcc = AppVALVIVIO.odService.GetCurrAccBalance(new NSCurrAcc { OID = item.OId, Debit = item.Debit, Credit = item.Credit });
                    item.Debit = currAcc[0];
                    item.Credit = currAcc[1];

                    // HasLoadingSlip is assigned only when the LOADINGSLIP property is true.
                    // Otherwise it stays at its prior value.
                    if (Convert.ToBoolean(Application.Current.Properties["LOADINGSLIP"])) { item.HasLoadingSlip = AppVALVIVIO.odService.HasLoadingSlips(item.OId); }
                    if (item.IsVisited) { item.BoxColor = Color.GreenYellow; } else { if (item.UnCompletedVisit) { item.BoxColor = Color.FromHex("#FFD600"); } }
                    // One union query returns a row per category. Column 0 is a tag that selects
                    // the badge, column 1 holds a summed amount, and column 2 holds a count. Tags
                    // 0 to 3 sum non-canceled order and product slips by type, tag 4 sums
                    // collections converted with ExRate, and tags 5 and 6 return a constant 1 with
                    // a count of skip reasons or visit notes. Row order does not matter, because
                    // each row is dispatched by its tag.
                    using (IDbQuery dq = AppVALVIVIO.dbService.database.CreateQuery($"select 0, sum(GrandTotal),0 from EOrderSlip where ShipTo={item.OId} and IsCanceled=0 union all select 1, sum(GrandTotal),0 from EProductSlip where Type = 10 and ShipTo={item.OId} and IsCanceled = 0 union all select 2, sum(GrandTotal),0 from EProductSlip where Type = 30 and ShipTo={item.OId} and IsCanceled = 0 union all select 3, sum(GrandTotal),0 from EProductSlip where Type in (12,31) and ShipTo={item.OId} and IsCanceled = 0 union all select 4, sum(Amount*ExRate),0 from ECollection where CurrAcc={item.OId}  union all select 6, 1, count(*) from EVisitNotes where CurrAcc={item.OId} union all select 5, 1, count(*) from ESkipReason where CurrAcc={item.OId}  "))
                    {
                        while (dq.Read())
                        {
                            // SQL returns NULL for SUM over no rows. Rows whose amount reads as
                            // null are skipped, so categories with no documents show no badge.
                            if (dq.GetValueDouble(1) != null)
                            {
                                // Only positive amounts show a badge, so zero or negative totals
                                // leave it hidden. Tags 5 and 6 always pass here because column 1
                                // is the constant 1, and their count in column 2 decides instead.
                                if ((double)dq.GetValueDouble(1) > 0)
                                {
                                    switch (dq.GetValueInt32(0))
                                    {
                                        case 0:
                                            item.HasSalesOrder = true;
                                            // The amount uses at least two and at most three
                                            // decimals with digit grouping, followed by the LCRNC
                                            // property value. Under a comma-grouping, dot-decimal
                                            // culture, 1234.5 renders as "1,234.50" and 1234.5678
                                            // as "1,234.568".
                                            item.ESalesOrder = $"  {AppLocalization.LBL_ORDER} {string.Format("{0:#,##0.00#}{1}", (double)dq.GetValueDouble(1), Application.Current.Properties["LCRNC"])}  ";
                                            break;
                                        case 1:
                                            item.HasSalesInvoice = true;
                                            item.EInvoice = $"  {AppLocalization.LBL_INVOICE} {string.Format("{0:#,##0.00#}{1}", (double)dq.GetValueDouble(1), Application.Current.Properties["LCRNC"])}  ";
                                            break;
                                        case 2:
                                            item.HasSalesWaybill = true;
                                            item.EWaybill = $"  {AppLocalization.LBL_WAYBILL} {string.Format("{0:#,##0.00#}{1}", (double)dq.GetValueDouble(1), Application.Current.Properties["LCRNC"])}  ";
                                            break;
                                        case 3:
                                            item.HasReturn = true;
                                            item.EReturn = $"  {AppLocalization.LBL_RETURN} {string.Format("{0:#,##0.00#}{1}", (double)dq.GetValueDouble(1), Application.Current.Properties["LCRNC"])}  ";
                                            break;
                                        case 4:
                                            item.HasCollection = true;
                                            // The collection format uses exactly two decimals, so
                                            // 1234.5678 renders as "1,234.57" here, unlike the
                                            // other amount badges.
                                            item.ECollection = $"  {AppLocalization.LBL_COLLECTION} {string.Format("{0:#,##0.00}{1}", (double)dq.GetValueDouble(1), Application.Current.Properties["LCRNC"])}  ";
                                            break;
                                        case 5:
                                            // The skip badge carries only a label and no amount.
                                            // It shows when at least one skip reason row exists
                                            // for this customer.
                                            if ((int)dq.GetValueInt32(2) > 0)
                                            {
                                                item.HasSkip = true;
                                                item.ESkip = $"  {AppLocalization.LBL_SKIP}  ";
                                            }
                                            break;
                                        case 6:
                                            // The notes badge likewise depends only on the
                                            // visit-note count being above zero.
                                            if ((int)dq.GetValueInt32(2) > 0)
                                            {
                                                item.HasNotes = true;
                                                item.ENote = $"  {AppLocalization.LBL_CUSTOMERNOTES}  ";
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs in both modes. HasNotify controls whether the notify icon is visible, and
                // it is true when at least one notification is available for this item on the
                // route list.
                if (Convert.ToBoolean(Application.Current.Properties["ROUTENOTIFI"]))
                {
                    List<NSFieldNotification> df = FieldNotificationHelper.GetAvailableNotification(item.OId, enumFieldNotificationArea.OnRouteList);
                    item.HasNotify = df.Count > 0;
                    df.Clear();
                    df = null;
                }
            }
            // The base call comes after the item's properties are filled, so the bindings already
            // see the computed values.
            base.OnBindingContextChanged();
        }
    }
}

/*
 * Lets the user set quantities on the condition products of an optional campaign template and,
 * when the parent page works with condition items only, checks them and adds them to the current
 * slip. The constructor publishes the page in Application.Current.Properties. ConstructUI then
 * loads the condition list, shares it with the master page through conditionItems and adds the
 * toolbar buttons. Quantity changes come back from keypad popups, either per row from ItemTemplate
 * or for all set items at once, and each change reruns CalcDiscount or CalcDiscountEx to refresh
 * the deserved/given label. The Apply button runs CalcDiscountEx, which sets allowSave, then an
 * optional warehouse balance check, then Save and a pop back to the previous page.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using ZXing;
using ZXing.Common;
using ZXing.Mobile;
using Xamarin.Forms;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Services;
using mobileNSCoreLib.UI;

namespace teltaRia.Pages
{
    public class pgOptionalCampaignEntryCondition : ContentPage, INSPage
    {
        /// <summary>
        /// Slip read from Application.Current.Properties["SLIP"]; Save appends the accepted
        /// condition lines to its Items.
        /// </summary>
        NSProductSlip slip;
        ListView lstItems;
        Label lblnfo;
        /// <summary>
        /// Condition products loaded for the template; when loading succeeds the same list object
        /// is handed to masterPage.conditionItems.
        /// </summary>
        List<NSProductTransaction> items;
        npOptionalCampaign dTemplete;
        pgOptionalCampaignEntry masterPage;
        /// <summary>
        /// Popup for the whole-set multiplier, created on the first tap of the Quantity toolbar
        /// button and reused afterwards.
        /// </summary>
        ppKeypad keypadQty;
        /// <summary>
        /// Per-row popup created in OnAppearing and shared with the list cells through the
        /// "OCKeypad" property.
        /// </summary>
        ppKeypad keypad;
        /// <summary>
        /// Written only by CalcDiscountEx: it is false until every check there passes, so any early
        /// return blocks the Apply button's save.
        /// </summary>
        bool allowSave;

        public pgOptionalCampaignEntryCondition(npOptionalCampaign template, pgOptionalCampaignEntry ocPage)
        {
            // Registered under its class name so ItemTemplate's Keypad_OnDismiss, which holds no
            // reference to the page, can find it and call CalcDiscount; a later instance
            // overwrites the entry.
            Application.Current.Properties["pgOptionalCampaignEntryCondition"] = this;

            this.Title = AppLocalization.LBL_CONDITIONITEMS;
            this.Icon = null;
            dTemplete = template;
            masterPage = ocPage;
            ConstructUI();
        }

        private void ConstructUI()
        {
            // If "SLIP" holds no NSProductSlip, slip.Type below throws inside the try, and the
            // page shows the message over an empty list.
            slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            lstItems = new ListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                IsGroupingEnabled = false
            };

            lstItems.RowHeight = 130;

            lblnfo = new Label
            {
                Margin = new Thickness(0, 10, 0, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                FontAttributes = FontAttributes.Bold
            };

            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    new StackLayout
                    {
                        BackgroundColor = Colors.MainColor,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            lblnfo
                        }
                    },
                    lstItems
                }
            };


            try
            {
                // The condition products depend on both the template OID and the slip type.
                items = ConditionHelper.GetOCConditionProductList(dTemplete.OID, slip.Type);
                // The master page keeps this same list, so quantities edited here are the ones its
                // CalculateGiven and this page's Save read.
                masterPage.conditionItems = items;
                // Clearing ItemsSource first makes the ListView rebind even when the same list
                // object is assigned again.
                lstItems.ItemsSource = null;
                lstItems.BeginRefresh();
                lstItems.ItemsSource = items;
                lstItems.EndRefresh();
            }
            catch (Exception ex)
            {
                // After a failure the page keeps an empty list so the loops below run over
                // nothing; masterPage.conditionItems keeps whatever it held before.
                items = new List<NSProductTransaction>();
                OnNotify(new NSNotify { Type = enumNotifyType.Exclamation, Data = ex.Message });
            }

            // The Apply button exists only when the master page works with condition items alone;
            // otherwise this page only edits quantities.
            if (masterPage._isonlyconditionitems)
            {
                this.Icon = null;
                ToolbarItems.Add(new ToolbarItem(
                    "",
                    null,
                    async () =>
                    {
                        // Recomputes allowSave from the current quantities and may already have
                        // shown the reason for refusing.
                        CalcDiscountEx();
                        if (allowSave)
                        {
                            // P0942 turns on the stock check: every line must fit the balance of
                            // one warehouse before anything is saved.
                            if (ParamHelper.GetBoolParameterValue("P0942"))
                            {
                                string wh = "";

                                // Sales orders are checked against the warehouse in P0101; every
                                // other slip type uses the default warehouse parameter.
                                if (slip.Type == enumSlipType.SalesOrder)
                                    wh = Convert.ToString(ParamHelper.GetParameterValue("P0101"));
                                else
                                    wh = Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH));

                                foreach (NSProductTransaction item in masterPage.conditionItems)
                                {
                                    double balance = AppVALVIVIO.odService.GetProductWarehouseBalance(item.Product, wh);
                                    // The quantity is scaled by the unit's Denominator/Numerator
                                    // before comparing, e.g. Quantity 3 with Denominator 6 and
                                    // Numerator 1 gives 18, which fails against a balance of 10;
                                    // the first failing line stops the whole apply.
                                    if (item.Quantity * item.Unit.Denominator / item.Unit.Numerator > balance)
                                    {
                                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = string.Format(AppLocalization.WARN_INSUFICENTBALANCE, item.Code + "," + item.Name, balance) });
                                        return;
                                    }
                                }

                                // The same check over the list this page loaded.
                                foreach (NSProductTransaction item in items)
                                {
                                    double balance = AppVALVIVIO.odService.GetProductWarehouseBalance(item.Product, wh);
                                    if (item.Quantity * item.Unit.Denominator / item.Unit.Numerator > balance)
                                    {
                                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = string.Format(AppLocalization.WARN_INSUFICENTBALANCE, item.Code + "," + item.Name, balance) });
                                        return;
                                    }
                                }
                            }

                            // Save adds the lines to the slip before the page is popped, so the
                            // previous page sees them when it appears.
                            await Save();
                            await Navigation.PopAsync();
                            GC.Collect(GC.MaxGeneration);
                        }
                        else
                        {
                            OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_QTYASDESERVED });
                        }
                    }
                )
                {
                    Text = AppLocalization.BTN_APPLY,
                    Priority = 1,
                    Order = ToolbarItemOrder.Primary
                });
            }

            // Turns true only for Style 1 templates where no item has an FFold of exactly 0; a
            // null FFold does not reset it, and an empty list leaves it true.
            bool areCheckedItems = false;

            if (dTemplete.Style == 1)
            {
                areCheckedItems = true;
                foreach (NSProductTransaction trans in items)
                {
                    if (trans.FFold == 0)
                    {
                        areCheckedItems = false;
                        break;
                    }
                }
            }

            if (areCheckedItems)
            {
                foreach (NSProductTransaction trans in items)
                {
                    // This branch runs only for Style 1, so Flag1 becomes false and ItemTemplate
                    // disables each row's entry and button; quantities then come only from the set
                    // keypad below.
                    trans.Flag1 = dTemplete.Style != 1;
                }

                this.Icon = null;
                ToolbarItems.Add(new ToolbarItem(
                    "",
                    null,
                    async () =>
                    {
                        // The popup is kept between taps so its state and subscription carry over.
                        if (keypadQty == null)
                        {
                            keypadQty = new ppKeypad(enumKeypadType.Quantity);
                        }
                        keypadQty.isClosing = false;
                        keypadQty.ChangeType(enumKeypadType.Quantity);
                        // Removing before adding keeps exactly one handler attached however many
                        // times the button is tapped.
                        keypadQty.OnDismiss -= KeypadQty_OnDismiss;
                        keypadQty.OnDismiss += KeypadQty_OnDismiss;

                        // Any open popups are closed first; exceptions from either popup call are
                        // swallowed so the tap never crashes the page.
                        try {
                            await PopupNavigation.Instance.PopAllAsync(true);
                        }
                        catch { }

                        try {
                            await PopupNavigation.Instance.PushAsync(keypadQty, true);
                        }
                        catch { }
                    }
                )
                {
                    Text = AppLocalization.LBL_QUANTITY,
                    Priority = 1,
                    Order = ToolbarItemOrder.Primary
                });
            }
            else
            {
                // Flag1 true enables the per-row quantity entry and keypad button.
                foreach (NSProductTransaction trans in items)
                {
                    trans.Flag1 = true;
                }
            }

            if (!areCheckedItems)
            {
                foreach (NSProductTransaction trans in items)
                {
                    trans.Flag1 = true;
                }
            }
        }

        /// <summary>
        /// Refreshes the deserved/given label when the master page also has given items; with
        /// condition items only it defers to CalcDiscountEx, which also sets allowSave.
        /// </summary>
        private void CalcDiscount()
        {
            if (masterPage._isonlyconditionitems)
            {
                CalcDiscountEx();
                return;
            }
            // Deserved comes from the master page's own calculation; only the given side is summed
            // here.
            double deserved = masterPage.CalculateGiven().Deserved;
            double given = 0;
            for (int xx = 0; xx < masterPage.givenItems.Count; xx++)
            {
                bool addGiven = false;
                if (masterPage.givenItems[xx].Quantity > 0)
                {
                    addGiven = true;
                    // A given line with a positive FFold counts only once it reaches at least one
                    // fold, e.g. FFold 6 with Quantity 4 is skipped while Quantity 12 adds 12.
                    if (masterPage.givenItems[xx].FFold != null && masterPage.givenItems[xx].FFold > 0 && masterPage.givenItems[xx].Quantity < masterPage.givenItems[xx].FFold)
                    {
                        addGiven = false;
                    }
                }

                if (addGiven)
                {
                    given += masterPage.givenItems[xx].Quantity;
                }
            }

            // Builds one zero per quantity decimal, e.g. QuantityDecimals 2 gives "#,###0.00", so
            // 1234.5 shows as "1,234.50".
            string format = "";
            for (int yy = 0; yy < ((DecimalParameters)Application.Current.Properties["DPRM"]).QuantityDecimals; yy++)
                format = format + "0";

            lblnfo.Text = AppLocalization.LBL_DESERVED + " / " + AppLocalization.LBL_GIVEN + " = " + string.Format("{0:#,###0." + format + "}", deserved) + " / " + string.Format("{0:#,###0." + format + "}", given);
        }

        /// <summary>
        /// Handles the set keypad: every line with an FFold gets FFold times the entered value,
        /// e.g. FFold 6 and value 3 give Quantity 18.
        /// </summary>
        private void KeypadQty_OnDismiss(object s, KeypadDismissEvent ev)
        {
            // One-shot handler; the toolbar button attaches it again before each popup.
            keypadQty.OnDismiss -= KeypadQty_OnDismiss;

            // Apply changes on items.
            foreach (NSProductTransaction trans in masterPage.conditionItems)
            {
                if (trans.FFold.HasValue)
                    trans.Quantity = (double)trans.FFold * keypadQty.value;
            }

            // With condition items only there are no given lines to scale, so only the condition
            // check runs.
            if (masterPage._isonlyconditionitems)
            {
                CalcDiscountEx();
                return;
            }

            // Apply changes on items.
            if (masterPage.givenItems != null)
            {
                // Given lines are scaled by the same multiplier so both sides of the campaign stay
                // in step.
                foreach (NSProductTransaction trans in masterPage.givenItems)
                {
                    if (trans.FFold.HasValue)
                        trans.Quantity = (double)trans.FFold * keypadQty.value;
                }
            }

            CalcDiscount();
        }

        public void RefreshPage()
        {
        }

        /// <summary>
        /// Forwards warnings to the application object, which must be an NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        protected override void OnDisappearing()
        {
            if (keypad != null)
            {
                keypad.OnDismiss -= delegate (object s, KeypadDismissEvent e) { };
                // Dropping the reference lets OnAppearing build a new popup on the next visit.
                keypad = null;
            }
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            // Cells fetch this popup from the "OCKeypad" property because a ViewCell has no
            // reference to the page.
            keypad = new ppKeypad(enumKeypadType.Quantity);
            Application.Current.Properties["OCKeypad"] = keypad;
            base.OnAppearing();
        }

        /// <summary>
        /// Validates condition quantities against the master page's fold and minimum set size and
        /// refreshes the label; allowSave is reset first so a warning leaves saving blocked.
        /// </summary>
        private void CalcDiscountEx()
        {
            DeservedContainer ctn = masterPage.CalculateGiven();
            allowSave = false;

            if (dTemplete.Style == 1)
            {
                for (int xx = 0; xx < masterPage.conditionItems.Count; xx++)
                {
                    if (masterPage.conditionItems[xx].Quantity > 0)
                    {
                        // For Style 1, every positive line with an FFold must reach FFold times
                        // the current fold, e.g. FFold 6 and Fold 2 need at least 12, so Quantity
                        // 10 stops here; null FFold values pass because the comparison is false.
                        if (masterPage.conditionItems[xx].FFold > 0 && masterPage.conditionItems[xx].Quantity < masterPage.conditionItems[xx].FFold * ctn.Fold)
                        {
                            allowSave = false;
                            OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_OCNFQTYINFOLD });
                            return;
                        }
                    }
                }
            }

            if (dTemplete.Style == 1)
            {
                double deserved = 0;
                for (int xx = 0; xx < masterPage.conditionItems.Count; xx++)
                {
                    if (masterPage.conditionItems[xx].Quantity > 0)
                        deserved += masterPage.conditionItems[xx].Quantity;
                }

                // The positive quantities must add up to a whole number of sets, e.g. MinQ 5 with
                // a total of 12 leaves 2 and is refused; the sum is a double, so a MinQ of 0 gives
                // NaN, which also counts as non-zero and is refused.
                if ((deserved % ctn.MinQ) != 0)
                {
                    allowSave = false;
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "Set Miktarı Tam Olmalıdır!" });
                    return;
                }
            }

            string format = "";
            for (int yy = 0; yy < ((DecimalParameters)Application.Current.Properties["DPRM"]).QuantityDecimals; yy++)
                format = format + "0";

            // Unlike CalcDiscount, both figures here come from the container: OCDeserved on the
            // left, Deserved on the right.
            lblnfo.Text = AppLocalization.LBL_DESERVED + " / " + AppLocalization.LBL_GIVEN + " = " + string.Format("{0:#,###0." + format + "}", ctn.OCDeserved) + " / " + string.Format("{0:#,###0." + format + "}", ctn.Deserved);

            allowSave = true;
        }

        /// <summary>
        /// Turns every condition line with a positive quantity into a slip line of one campaign
        /// set; lines at zero are left out of the slip.
        /// </summary>
        private async Task Save()
        {
            // After ConfigureAwait(false) the rest of the method may continue off the UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            DeservedContainer ctn = masterPage.CalculateGiven();

            // One Guid is shared by every line saved in this call so they can be recognised as one
            // set.
            Guid set = Guid.NewGuid();

            using (var progress = UserDialogs.Instance.Progress())
            {
                progress.Title = null;

                foreach (NSProductTransaction trans in masterPage.conditionItems)
                {
                    if (trans.Quantity > 0)
                    {
                        // Lines without a price are priced from the slip; when no price is found
                        // they keep a unit price of 0.
                        if (trans.UnitPrice == 0)
                        {
                            ProductPriceAndVAT pp = ConditionHelper.GetProductPrice(trans, slip);
                            if (pp != null)
                            {
                                // A VAT-inclusive price is split by the factor (VAT + 100) / 100,
                                // e.g. with a floating-point VAT of 20 a gross price of 120 gives
                                // a net unit price of 100; otherwise the net price is grossed up
                                // by the same factor.
                                if (pp.IsVATInc)
                                {
                                    trans.VATPrice = pp.Price;
                                    trans.UnitPrice = pp.Price / ((trans.VAT + 100) / 100);
                                }
                                else
                                {
                                    trans.UnitPrice = pp.Price;
                                    trans.VATPrice = pp.Price * ((trans.VAT + 100) / 100);
                                }
                            }
                        }

                        trans.OptionalCampaign = dTemplete.OID;
                        // Every saved line records the fold that CalculateGiven returned,
                        // replacing its per-line FFold.
                        trans.FFold = ctn.Fold;
                        trans.SetGuid = set;
                        // Default due day, overwritten below when a maturity group is picked.
                        trans.DueDay = 1;

                        trans.IsInSlip = true;
                        // Cleared so that, after CalcItemDiscount, a null value shows that no
                        // maturity group was assigned there.
                        trans.MaturityGroup = null;
                        trans.CalcItemDiscount();

                        if (trans.MaturityGroup == null && trans.MaturityList.Count > 0)
                        {
                            int max = 0;
                            int maxIndex = -1;
                            for (int zz = 0; zz < trans.MaturityList.Count; zz++)
                            {
                                // Because max starts at 0 and the loop breaks at the first hit,
                                // this picks the first entry in list order whose day is positive
                                // and at least slip.DueDay, e.g. days 0, 30, 60 with slip due day
                                // 45 pick 60.
                                if (trans.MaturityList[zz].MaturityDay > max && trans.MaturityList[zz].MaturityDay >= slip.DueDay)
                                {
                                    maxIndex = zz;
                                    max = trans.MaturityList[zz].MaturityDay;
                                    break;
                                }
                            }

                            if (maxIndex != -1)
                            {
                                trans.MaturityGroup = trans.MaturityList[maxIndex];
                                trans.DueDay = trans.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                // When no entry qualifies, e.g. slip due day 90 in the list above,
                                // the last entry is used.
                                trans.MaturityGroup = trans.MaturityList[trans.MaturityList.Count - 1];
                                trans.DueDay = trans.MaturityGroup.MaturityDay;
                            }
                        }

                        slip.Items.Add(trans);
                    }
                }
            }
        }

        /// <summary>
        /// Row layout for one NSProductTransaction, bound to Label1, Label2, Quantity, Flag1,
        /// UnitName, FormattedBalance, FormattedPrice, IsFoldVisible, FormattedFFold and RowColor.
        /// </summary>
        private class ItemTemplate : ViewCell
        {
            Button btQuantity;

            public ItemTemplate()
            {
                Label LPrice1 = new Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };

                LPrice1.SetBinding(Label.TextProperty, "Label1");

                Label LPrice2 = new Label
                {
                    Margin = new Thickness(10, 0, 10, 6),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro),
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };

                LPrice2.SetBinding(Label.TextProperty, "Label2");

                // The command passes the button itself, and the handler reads the row's
                // transaction from BindingContext.
                btQuantity = new Button { WidthRequest = 75, Style = Styles.EntryKeypadButtonStyle, Command = new Command(() => { BtQuantity_Clicked(btQuantity); }) };

                Entry Entry2 = new Entry { WidthRequest = 75, Keyboard = Keyboard.Numeric };
                Entry2.SetBinding(Entry.TextProperty, "Quantity");
                // Both children share the grid's only cell, so the keypad button lies over the
                // numeric entry and takes the taps.
                Grid gQty = new Grid
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    WidthRequest = 75,
                    Children =
                {
                    Entry2,
                    btQuantity
                }
                };

                // Flag1 enables or disables both the button and the entry together, as set in
                // ConstructUI.
                btQuantity.SetBinding(Label.IsEnabledProperty, "Flag1");
                Entry2.SetBinding(Entry.IsEnabledProperty, "Flag1");

                Label Unit = new Label { WidthRequest = 75, BackgroundColor = Colors.LightGray, TextColor = Colors.DarkGray, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center };
                Unit.SetBinding(Label.TextProperty, "UnitName");

                Label LBalance = new Label { Margin = new Thickness(30, 1, 1, 4), TextColor = Color.FromHex("#9797A0") };
                LBalance.SetBinding(Label.TextProperty, "FormattedBalance");

                Label LPrice = new Label { Margin = new Thickness(30, 1, 1, 4), TextColor = Color.FromHex("#9797A0") };
                LPrice.SetBinding(Label.TextProperty, "FormattedPrice");

                Label Discount = new Label
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Colors.MainColor,
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                };
                // The fold badge is shown or hidden by the transaction's IsFoldVisible.
                Discount.SetBinding(Label.IsVisibleProperty, "IsFoldVisible");
                Discount.SetBinding(Label.TextProperty, "FormattedFFold");

                Thickness pdo = new Thickness(0, 2, 2, 2);

                StackLayout sr = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 6, 0, 0),
                    Spacing = 0,
                    Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Spacing = 10,
                        Children =
                        {
                             LPrice1,
                             Discount
                        }
                    },
                    LPrice2,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Fill,
                        WidthRequest = 50,
                        Spacing = 20,
                        Children =
                        {
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Spacing = 1,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        Padding = pdo,
                                        Children =
                                        {
                                            LPrice
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Padding = pdo,
                                        Children =
                                        {
                                            LBalance
                                        }
                                    }
                                }
                            },
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Spacing = 1,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.Center,
                                        Children =
                                        {
                                             gQty,
                                             Unit
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                };

                // The whole row takes the transaction's RowColor.
                sr.SetBinding(VisualElement.BackgroundColorProperty, "RowColor");

                View = sr;
            }

            /// <summary>
            /// Opens the shared quantity keypad for this row; if the page has not published one, a
            /// new local popup is used.
            /// </summary>
            async void BtQuantity_Clicked(Button sender)
            {
                NSProductTransaction trans = BindingContext as NSProductTransaction;

                ppKeypad keypad = Application.Current.Properties["OCKeypad"] as ppKeypad;
                if (keypad == null)
                {
                    keypad = new ppKeypad(enumKeypadType.Quantity);
                }
                // The popup remembers which transaction to update when it closes.
                keypad.selectedObject = trans;
                keypad.isClosing = false;
                keypad.ChangeType(enumKeypadType.Quantity);

                // Keypad_OnDismiss removes itself again, so each tap leaves one handler attached
                // for its own dismissal.
                keypad.OnDismiss += Keypad_OnDismiss;

                try {
                    await PopupNavigation.Instance.PopAllAsync(true);
                }
                catch { }

                try { 
                    await PopupNavigation.Instance.PushAsync(keypad, true);
                }
                catch { }
            }

            private void Keypad_OnDismiss(object sender, KeypadDismissEvent e)
            {
                // Reads the popup back from the property, not from the click handler, and writes
                // the entered value straight into the selected transaction's Quantity before the
                // page recalculates its label.
                ppKeypad sp = Application.Current.Properties["OCKeypad"] as ppKeypad;
                sp.OnDismiss -= Keypad_OnDismiss;

                (sp.selectedObject as NSProductTransaction).Quantity = sp.value;

                (Application.Current.Properties["pgOptionalCampaignEntryCondition"] as pgOptionalCampaignEntryCondition).CalcDiscount();
            }
        }
    }
}

/*
 * Lets the user pick free products for one discount template of the current slip, then applies
 * them to the slip. Construction reads the slip from application properties and registers the page
 * there so that row cells can reach it. It also loads the eligible products and the template's
 * given record and level. Each row's quantity button opens a keypad popup; when the popup is
 * dismissed, the quantity is written and CalcDiscount updates the deserved/given label and the
 * allowSave flag. The Apply toolbar item recalculates, may check warehouse stock, then Save adds
 * the chosen items to the slip as free lines, marks the matching templates applied and closes the
 * page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using mobileNSCoreLib;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    /// <summary>
    /// Page shown for one discount template; it reads and writes the slip stored under the "SLIP"
    /// application property.
    /// </summary>
    public class pgDiscountSelectionEntry : ContentPage, INSPage
    {

        NSProductSlip slip;
        ListView lstItems;
        Label lblnfo;
        /// <summary>
        /// Candidate products for the template; the list cells edit Quantity directly on these
        /// objects, and Save moves the ones with a positive quantity into the slip.
        /// </summary>
        List<NSProductTransaction> items;
        NSProductSlipDiscountTemplate dTemplete;
        /// <summary>
        /// Given record of the template; its GivenValue times the template Fold is the deserved
        /// amount.
        /// </summary>
        DiscountLevelGiven given;
        DiscountLevel level;
        /// <summary>
        /// Set only by CalcDiscount, true when the counted quantity equals the deserved amount
        /// exactly; the Apply button refuses to save otherwise.
        /// </summary>
        bool allowSave = false;
        public pgDiscountSelectionEntry(NSProductSlipDiscountTemplate template)
        {
            Title = template.Name;
            this.Icon = null;
            // Stored before ConstructUI, which reads the template's Given, Discount and record
            // type.
            dTemplete = template;
            ConstructUI();
        }

        private void ConstructUI()
        {

            slip = Application.Current.Properties["SLIP"] as NSProductSlip;
            // Lets ItemTemplate cells, which have no reference to the page, call CalcDiscount
            // after a keypad edit.
            Application.Current.Properties["pgDiscountSelectionEntry"] = this;

            this.lstItems = new ListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                IsGroupingEnabled = false,
                RowHeight = 130
            };

            this.lblnfo = new Label
            {
                Margin = new Thickness(0, 10, 0, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Medium),
                FontAttributes = FontAttributes.Bold
            };

            this.Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children ={
                new StackLayout{
                    BackgroundColor=Colors.MainColor,
                    HorizontalOptions=LayoutOptions.FillAndExpand,
                    Children ={
                        lblnfo
                    }
                },
                lstItems
                }
            };

            this.Icon = null;
            // Apply handler. CalcDiscount runs first so allowSave reflects the current quantities
            // rather than the last recalculation.
            this.ToolbarItems.Add(new ToolbarItem("", null, async () =>
            {
                CalcDiscount();
                if (allowSave)
                {
                    // When parameter P0942 is on, every selected item must be covered by warehouse
                    // stock before anything is saved.
                    if (ParamHelper.GetBoolParameterValue("P0942"))
                    {
                        string w = "";
                        // Sales orders check the warehouse in parameter P0101; other slip types
                        // use the default-warehouse parameter.
                        if (slip.Type == enumSlipType.SalesOrder)
                            w = Convert.ToString(ParamHelper.GetParameterValue("P0101"));
                        else
                            w=Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH));
                        foreach (var item in items)
                        {
                            if (item.Quantity > 0)
                            {
                                var stock = AppVALVIVIO.odService.GetProductWarehouseBalance(item.Product, w);
                                // Converts the entered unit quantity into the balance unit, e.g.
                                // quantity 3 with Denominator 12 and Numerator 1 gives 36 to
                                // compare against stock.
                                var qty = (item.Quantity * item.Unit.Denominator) / item.Unit.Numerator ;
                                if (stock < qty)
                                {
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(Resx.AppLocalization.WARN_INSUFICENTBALANCE,item.Code+","+item.Name, stock) });
                                    
                                    // The first short item stops the whole apply, so nothing is
                                    // added to the slip and the page stays open.
                                    return;
                                }
                                
                            }
                        }
                    }

                    await Save();
                    dTemplete.IsApplied = true;
                    // With an Or operand, other templates on the slip that have the same Discount
                    // and whose given belongs to this same level are also marked applied, so they
                    // are not offered again.
                    if (level.GivenOp == enumConditionOperandType.Or)
                    {
                        foreach (var item in slip.DiscountTemplates)
                        {
                            if (item.Given != null)
                            {
                                var g = ConditionHelper.GetDiscountLevelGiven((int)item.Given);
                                if (item.Discount == dTemplete.Discount && g.LevelOID == level.OID)
                                {
                                    item.IsApplied = true;
                                }
                            }
                        }
                    }
                    await Navigation.PopAsync();
                }
                else
                {
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_QTYASDESERVED });
                }
            })
            {
                Text = Resx.AppLocalization.BTN_APPLY,
                Priority = 1,
                Order = ToolbarItemOrder.Primary
            });
            // Loads the rows and the given/level records; a failure is shown as an error
            // notification and leaves these fields unset.
            try
            {
                items = ConditionHelper.GetGivenProductList((int)dTemplete.Given, dTemplete.DiscountRecordType, slip.Type);
                // ItemsSource is cleared and reassigned between BeginRefresh and EndRefresh so the
                // list rebuilds its rows from the new list.
                this.lstItems.ItemsSource = null;
                this.lstItems.BeginRefresh();
                this.lstItems.ItemsSource = items;
                this.lstItems.EndRefresh();
                given = ConditionHelper.GetDiscountLevelGiven((int)dTemplete.Given);
                level = ConditionHelper.GetDiscountLevel(given.LevelOID);
            }
            catch (Exception ex)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = ex.Message });
            }
        }

        public void RefreshPage()
        {
        }

        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(data);
        }

        /// <summary>
        /// Computes the given total from the entered quantities and compares it with the deserved
        /// amount (GivenValue × template Fold). Items sharing an FDiscount and FFold form a group
        /// whose combined quantity must reach FFold. Example: A and B both have FFold 5 and
        /// FDiscount 7 with quantities 3 and 2; the group sum is 5, not below 5, so both count and
        /// the total is 5.
        /// </summary>
        private void CalcDiscount()
        {
            if (items == null)
                return;
            // FDiscount values already checked, so each group's sum check runs once, on its first
            // item with a positive quantity.
            List<int> dIndexes = new List<int>();
            double tot = 0;
            for (int i = 0; i < items.Count; i++)
            {
                bool set = false;
                if (items[i].Quantity > 0)
                {
                    set = true;
                    if (items[i].FFold != null && dIndexes.IndexOf((int)items[i].FDiscount) == -1)
                    {
                        if (items[i].FFold > 0)
                        {
                            double tsum = 0;
                            // A zero FDiscount marks a free amount; tsum is set to FFold itself,
                            // so the below-fold test never excludes the item.
                            if (items[i].FDiscount == 0)//free amount
                                tsum = (double)items[i].FFold;
                            else
                            {
                                dIndexes.Add((int)items[i].FDiscount);
                                foreach (var item2 in items.FindAll(x=> {
                                    return x.FDiscount == items[i].FDiscount && x.FFold == items[i].FFold && x.Quantity > 0;
                                }))
                                {
                                    tsum += item2.Quantity;
                                }
                            }
                            // When the group sum is below the fold, this item's quantity is left
                            // out of the total.
                            if (tsum < items[i].FFold)
                            {
                                set = false;
                            }
                        }
                    }
                    
                }
                if (set)
                    tot += items[i].Quantity;
            }
            // Second pass: a fold group where no member has a quantity makes the total 0, so the
            // selection cannot match the deserved amount.
            dIndexes.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Quantity == 0 && items[i].FFold != null && dIndexes.IndexOf((int)items[i].FDiscount) == -1)
                {
                    if (items[i].FFold > 0)
                    {
                        // Any zero-quantity item with a free-amount fold zeroes the total and ends
                        // the scan.
                        if (items[i].FDiscount == 0)//free amount
                        {
                            tot = 0;
                            break;
                        }
                        else
                        {
                            dIndexes.Add((int)items[i].FDiscount);
                            var list = items.FindAll(x => { return x.FDiscount == items[i].FDiscount && x.FFold == items[i].FFold && x.Quantity > 0; });
                            double tsum = 0;
                            foreach (var item in list)
                            {
                                tsum += item.Quantity;
                            }
                            if (tsum == 0)
                            {
                                tot = 0;
                                break;
                            }
                        }
                    }
                }
            }
            double deserved = 0;
            deserved = given.GivenValue * dTemplete.Fold;
            string dig = "";
            // Builds one '0' per quantity decimal, e.g. 2 decimals gives the format "#,###0.00",
            // so 1234.5 shows as "1,234.50".
            int quantitydecimals = (Application.Current.Properties["DPRM"] as DecimalParameters).QuantityDecimals;
            for (int i = 0; i < quantitydecimals; i++)
            {
                dig += "0";
            }
            lblnfo.Text = Resx.AppLocalization.LBL_DESERVED + " / " + Resx.AppLocalization.LBL_GIVEN + " = " + (string.Format("{0:#,###0." + dig + "}", deserved) + " / " + string.Format("{0:#,###0." + dig + "}", tot));
            // Exact double equality: the given total must match the deserved amount with no
            // tolerance.
            allowSave = deserved == tot;
        }

        /// <summary>
        /// Adds every item with a positive quantity to the slip as a free line, carrying the
        /// template's fold, given and discount, under a progress dialog that is disposed when the
        /// loop ends.
        /// </summary>
        async Task Save()
        {
            // The short delay with ConfigureAwait(false) lets the rest of the method continue
            // without the captured synchronization context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            using (IProgressDialog progress = Acr.UserDialogs.UserDialogs.Instance.Progress(null))
            {
                progress.Title = null;
                foreach (var item in items)
                {
                    if (item.Quantity > 0)
                    {
                        var price = ConditionHelper.GetProductPrice(item, slip);
                        if (price != null)
                        {
                            // A VAT-inclusive price is split by dividing by (VAT+100)/100 to get
                            // the net unit price; otherwise the net price is multiplied by that
                            // factor. If no price is found, the item keeps its existing prices.
                            if (price.IsVATInc)
                            {
                                item.VATPrice = price.Price;
                                item.UnitPrice = price.Price / ((item.VAT + 100) / 100);
                            }
                            else
                            {
                                item.UnitPrice = price.Price;
                                item.VATPrice = price.Price * ((item.VAT + 100) / 100);
                            }
                        }
                        item.FFold = dTemplete.Fold;
                        item.FGiven = dTemplete.Given;
                        item.FDiscount = dTemplete.Discount;
                        item.FreeProductAllowedLine = dTemplete.FreeProductAllowedLine;
                        item.IsFree = true;
                        item.DueDay = 1;
                        item.IsInSlip = true;
                        item.MaturityGroup = null;
                        slip.Items.Add(item);
                    }
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Recalculates on every appearance so the deserved/given label is filled before the
            // first keypad edit.
            CalcDiscount();
        }

        /// <summary>
        /// Row cell for one candidate product; all text comes from bindings on the
        /// NSProductTransaction set as BindingContext.
        /// </summary>
        private class ItemTemplate : ViewCell
        {
            Button btQuantity;

            /// <summary>
            /// One keypad per cell, created on the first tap and reused on later taps.
            /// </summary>
            ppKeypad keypad;
            public ItemTemplate()
            {
                Label Label1 = new Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Medium),
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                Label1.SetBinding(Label.TextProperty, "Label1");

                Label Label2 = new Label
                {

                    Margin = new Thickness(10, 0, 10, 6),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                Label2.SetBinding(Label.TextProperty, "Label2");

                btQuantity = new Button
                {
                    WidthRequest = 75,
                    Style = Styles.EntryKeypadButtonStyle,
                    Command = new Command(() => { BtQuantity_Clicked(btQuantity); })
                };

                Entry eQuantity = new Entry
                {
                    WidthRequest = 75,
                    Keyboard = Keyboard.Numeric
                };
                eQuantity.SetBinding(Entry.TextProperty, "Quantity");
                Grid gQuantity = new Grid { Padding = new Thickness(0, 0, 0, 0), WidthRequest = 75 };
                gQuantity.Children.Add(eQuantity);
                // Added after the entry, so the button sits over it in the same grid cell and a
                // tap opens the keypad; the entry still displays the bound Quantity.
                gQuantity.Children.Add(btQuantity);


                Label lUnitName = new Label { WidthRequest = 75, BackgroundColor = Colors.LightGray, TextColor = Colors.DarkGray, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center };
                lUnitName.SetBinding(Label.TextProperty, "UnitName");

                Label lPrice = new Label { Margin = new Thickness(30, 1, 1, 4), TextColor = Color.FromHex("#9797A0") };
                lPrice.SetBinding(Label.TextProperty, "FormattedPrice");

                Label lBalance = new Label { Margin = new Thickness(30, 1, 1, 4), TextColor = Color.FromHex("#9797A0") };
                lBalance.SetBinding(Label.TextProperty, "FormattedBalance");

                Label lFold = new Label { BackgroundColor = Colors.MainColor, TextColor = Color.White, FontAttributes = FontAttributes.Bold, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), VerticalTextAlignment = TextAlignment.Center };
                lFold.SetBinding(Label.IsVisibleProperty, "IsFoldVisible");
                lFold.SetBinding(Label.TextProperty, "FormattedFFold");

                Thickness t1 = new Thickness(0, 2, 2, 2);

                StackLayout content = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 6, 0, 0), Spacing = 0,
                    Children = {
                        new StackLayout
                        {
                            Orientation=StackOrientation.Horizontal,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            Spacing=10,
                            Children ={
                                Label1,
                                lFold
                            }
                        },
                        Label2,
                        new StackLayout
                        {
                            Orientation=StackOrientation.Horizontal,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            VerticalOptions=LayoutOptions.Fill,
                            WidthRequest=50,
                            Spacing=20,
                            Children={
                                new StackLayout
                                {
                                    Orientation=StackOrientation.Vertical,
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    Spacing=1,
                                    Children ={
                                        new StackLayout {Padding = t1, Children =
                                        {
                                            lPrice,
                                            new BoxView{ BackgroundColor=Color.FromHex("#9797A0"), HeightRequest=1}
                                        }},
                                        new StackLayout {Padding = t1, Children =
                                        {
                                            lBalance
                                        } } }
                                },
                                new StackLayout
                                {
                                    Orientation=StackOrientation.Vertical,
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    Spacing=1,
                                    Children ={
                                        new StackLayout
                                        {
                                            Orientation=StackOrientation.Horizontal,
                                            HorizontalOptions=LayoutOptions.Center,
                                            Children ={
                                                gQuantity,
                                                new Label{Text="X",VerticalTextAlignment=TextAlignment.Center, },
                                                lUnitName
                                            }
                                        }
                                    }
                                }
                        }}
                    }
                };
                // Binds the whole row's background to the item's RowColor.
                content.SetBinding(Label.BackgroundColorProperty, "RowColor");
                View = content;
            }

            /// <summary>
            /// Opens the quantity keypad for this row's item and, on dismissal, writes the value
            /// back and recalculates the page totals through the page stored in application
            /// properties.
            /// </summary>
            async void BtQuantity_Clicked(Button sender)
            {
                var item = BindingContext as NSProductTransaction;
                if (keypad == null)
                    keypad = new ppKeypad(Popups.enumKeypadType.Quantity);
                // The keypad is shared across taps, so the target item and closing state are reset
                // on each open.
                keypad.selectedObject = item;
                keypad.isClosing = false;
                keypad.ChangeType(Popups.enumKeypadType.Quantity);
                // Each tap adds a new dismiss handler; the local flag makes it act only once, and
                // handlers from earlier taps return at once because their own flag is already set.
                bool dismissed = false;
                keypad.OnDismiss += (s,ev)=>
                {
                    if (dismissed) { return; }
                    dismissed = true;
                    keypad.OnDismiss -= (sx, ex) =>
                    {

                    };
                    ((keypad.selectedObject) as NSProductTransaction).Quantity = keypad.value;
                    (Application.Current.Properties["pgDiscountSelectionEntry"] as pgDiscountSelectionEntry).CalcDiscount();

                };
                try
                {
                    // Any open popups are closed before the keypad is pushed; errors from either
                    // popup call are ignored, so a failed push simply leaves no keypad shown.
                    await PopupNavigation.Instance.PopAllAsync(true);
                }
                catch { }
                try
                {
                    await PopupNavigation.Instance.PushAsync(keypad, true);
                }
                catch { }
            }

        }

    }
}

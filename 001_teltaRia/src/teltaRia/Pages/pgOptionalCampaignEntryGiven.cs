/*
 * Lets the user enter quantities for the free ("given") products of an optional campaign and adds
 * them to the current slip once they match what the campaign grants. The page builds a list of
 * given items and gets the deserved amount, fold and minimum set quantity from the master page
 * through CalculateGiven. CalcDiscount checks the condition and given quantities against those
 * figures, updates the header label and decides whether Apply may save. Rows reach the page only
 * through Application.Current.Properties: the constructor stores the page under
 * "pgOptionalCampaignEntryGiven", and OnAppearing stores a keypad under "OCKeypad". A row's
 * quantity button therefore needs OnAppearing to have run first. On Apply, Save stamps the
 * condition and given items with the campaign and one shared set id, then appends them to the slip
 * taken from "SLIP".
 */
namespace teltaRia.Pages
{
    using Acr.UserDialogs;
    using mobileNSCoreLib.Objects;
    using mobileNSCoreLib.Paging;
    using mobileNSCoreLib.UI;
    using teltaRia.Core.Helpers;
    using teltaRia.Core.Objects;
    using teltaRia.Pages.Popups;
    using teltaRia.Resx;
    using Rg.Plugins.Popup.Services;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    /// <summary>
    /// Page for the given side of an optional campaign; the condition side and the list references
    /// live on the master page passed to the constructor.
    /// </summary>
    public class pgOptionalCampaignEntryGiven : ContentPage, INSPage
    {
        /// <summary>
        /// One list row bound to an NSProductTransaction. It shows two title labels, a fold badge,
        /// price and balance, and a quantity field covered by a keypad button, followed by the unit
        /// name.
        /// </summary>
        private class ItemTemplate : ViewCell
        {
            Button btQuantity;
            public ItemTemplate()
            {
                Label Label1 = new Label()
                {
                    Margin=new Thickness(10,0,10,0),
                    TextColor=Color.FromHex("#696969"),
                    FontSize=FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    FontAttributes=FontAttributes.Bold,
                    VerticalTextAlignment=TextAlignment.Start,
                    HorizontalTextAlignment=TextAlignment.Start,
                };
                Label1.SetBinding(Label.TextProperty, "Label1");

                Label Label2 = new Label()
                {
                    Margin=new Thickness(10,0,10,6),
                    TextColor=Color.FromHex("#696969"),
                    FontSize=FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes=FontAttributes.Bold,
                    VerticalTextAlignment=TextAlignment.Start,
                    HorizontalTextAlignment=TextAlignment.Start,
                };
                Label2.SetBinding(Label.TextProperty, "Label2");

                // The button passes itself to the click handler, which works from the cell's
                // BindingContext rather than the button.
                btQuantity = new Button
                {
                    WidthRequest= 75,
                    Style=Styles.EntryKeypadButtonStyle,
                    Command=new Command(()=> { BtQuantity_Clicked(btQuantity); }),
                };

                Entry btQuantity1 = new Entry()
                {
                    WidthRequest=75,
                    Keyboard=Keyboard.Numeric,
                };

                btQuantity1.SetBinding(Entry.TextProperty, "Quantity");

                // Neither child gets a row or column, so both share the grid's single cell. The
                // button is added last, so it lies over the entry.
                Grid g1 = new Grid()
                {
                    Padding=new Thickness(0,0,0,0),
                    WidthRequest=75,
                    Children = { btQuantity1, btQuantity },
                };

                // Flag1 enables or disables both quantity controls together. ConstructUI clears it
                // on every item when the campaign is fold-driven, so quantities then come only
                // from the page's Quantity toolbar keypad.
                btQuantity.SetBinding(Button.IsEnabledProperty, "Flag1");
                btQuantity1.SetBinding(Entry.IsEnabledProperty, "Flag1");

                Label lbl21 = new Label()
                {
                    WidthRequest=75,
                    BackgroundColor=Colors.LightGray,
                    TextColor=Colors.DarkGray,
                    VerticalTextAlignment=TextAlignment.Center,
                    HorizontalTextAlignment=TextAlignment.Center,
                };
                lbl21.SetBinding(Label.TextProperty, "UnitName");

                Label lblprice  = new Label()
                {
                    Margin=new Thickness(30,1,1,4),
                    TextColor=Color.FromHex("#9797A0"),
                };
                lblprice.SetBinding(Label.TextProperty, "FormattedPrice");

                Label lblbalance = new Label()
                {
                    Margin=new Thickness(30,1,1,4),
                    TextColor=Color.FromHex("#9797A0"),
                };
                lblbalance.SetBinding(Label.TextProperty, "FormattedBalance");

                Label lblfold = new Label()
                {
                    VerticalTextAlignment=TextAlignment.Center,
                    BackgroundColor=Colors.MainColor,
                    TextColor=Color.White,
                    FontAttributes=FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                };
                // The fold badge appears only when the item reports IsFoldVisible; its text comes
                // from FormattedFFold.
                lblfold.SetBinding(Label.IsVisibleProperty, "IsFoldVisible");
                lblfold.SetBinding(Label.TextProperty, "FormattedFFold");


                Thickness padding = new Thickness(0, 2, 2, 2);
                StackLayout slayMain = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Margin = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0,6,0,0),
          
                    
                    Spacing=0,
                    Children =
                    {
                        new StackLayout{
                            Orientation=StackOrientation.Horizontal,
                            HorizontalOptions= LayoutOptions.FillAndExpand,
                            Spacing=10,
                            Children={
                                Label1,lblfold
                            }
                        },
                        Label2,
                        new StackLayout()
                        {
                            Orientation=StackOrientation.Horizontal,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            VerticalOptions=LayoutOptions.Fill,
                            WidthRequest=50,
                            Spacing=20,

                            Children =
                            {

                                new StackLayout(){
                                  Orientation=StackOrientation.Vertical,
                                  HorizontalOptions=LayoutOptions.FillAndExpand,
                                  Spacing=1,
                                  Children=
                                  {
                                        new StackLayout{Padding=padding,Children={ lblprice,new BoxView{BackgroundColor=Color.FromHex("#9797A0"),HeightRequest=1}}}
                                        ,new StackLayout{Padding=padding,Children = {lblbalance } }

                                  }

                                },

                                new StackLayout(){
                                  Orientation=StackOrientation.Vertical,
                                  Spacing=1,
                                  HorizontalOptions=LayoutOptions.FillAndExpand,
                                  Children=
                                  {
                                    new StackLayout{Orientation=StackOrientation.Horizontal,HorizontalOptions=LayoutOptions.Center,Children={ g1
                                        ,new Label{Text="X",VerticalTextAlignment=TextAlignment.Center },
                                        lbl21
                                        } }

                                  }
                                }
                            }
                        }

                    }

                };
                slayMain.SetBinding(StackLayout.BackgroundColorProperty, "RowColor");

                View = slayMain;
            }


            /// <summary>
            /// Opens the quantity keypad for this row's transaction. The indexer read needs
            /// "OCKeypad" to exist, and OnAppearing sets it before the list can be tapped; a new
            /// keypad is built only when the stored value is not a ppKeypad.
            /// </summary>
            private async void BtQuantity_Clicked(Button sender)
            {
                NSProductTransaction item = BindingContext as NSProductTransaction;
                ppKeypad keypad = Application.Current.Properties["OCKeypad"] as ppKeypad;
                if (keypad == null)
                    keypad = new ppKeypad(enumKeypadType.Quantity);

                // selectedObject tells Keypad_OnDismiss which transaction to update; isClosing and
                // the type are reset because the same keypad instance is reused for every row.
                keypad.selectedObject = item;
                keypad.isClosing = false;
                keypad.ChangeType(enumKeypadType.Quantity);
                // A handler is added on each tap, and Keypad_OnDismiss removes itself, so each tap
                // is paired with one dismissal.
                keypad.OnDismiss += Keypad_OnDismiss;
#pragma warning disable CS0168 // Variable is declared but never used
                // Any open popups are closed first, and failures from either popup call are
                // swallowed, so a failed pop still lets the keypad be pushed.
                try { await PopupNavigation.Instance.PopAllAsync(false); } catch (Exception exPop) { };
                try
                {
                    await PopupNavigation.Instance.PushAsync(keypad, true);
                }
                catch (Exception exx) { };
#pragma warning restore CS0168 // Variable is declared but never used
            }

            /// <summary>
            /// Writes the keypad value into the selected transaction, then recalculates through the
            /// page stored in Properties, since the cell holds no reference to its page.
            /// </summary>
            private void Keypad_OnDismiss(object sender, KeypadDismissEvent e)
            {
                ppKeypad keypad = Application.Current.Properties["OCKeypad"] as ppKeypad;
                keypad.OnDismiss -= Keypad_OnDismiss;
                (keypad.selectedObject as NSProductTransaction).Quantity = keypad.value;
                (Application.Current.Properties["pgOptionalCampaignEntryGiven"] as pgOptionalCampaignEntryGiven).CalcDiscount();
                // Forces a full collection across all generations after each keypad dismissal.
                GC.Collect(GC.MaxGeneration);
            }
        }


        /// <summary>
        /// Slip shared through Application.Current.Properties["SLIP"]; Save appends the campaign
        /// lines to its Items.
        /// </summary>
        private NSProductSlip slip;
        private ListView lstItems;
        private Label lblnfo;

        /// <summary>
        /// Given products for the template. The same list object is assigned to
        /// masterPage.givenItems, so edits made here are seen by CalcDiscount and the master page.
        /// </summary>
        List<NSProductTransaction> items;
        /// <summary>
        /// Campaign template; its OID selects the given products and stamps saved lines, and a
        /// Style of 1 turns on the fold checks.
        /// </summary>
        npOptionalCampaign dTemplete;

        /// <summary>
        /// Source of conditionItems, givenItems and CalculateGiven, on which all validation and
        /// saving depend.
        /// </summary>
        private pgOptionalCampaignEntry masterPage;

        /// <summary>
        /// Keypad opened from the Quantity toolbar item; its value multiplies every item's fold to
        /// set all quantities at once.
        /// </summary>
        ppKeypad keypadQty;
        /// <summary>
        /// Set by CalcDiscount; true only when deserved equals given and no earlier check returned
        /// first.
        /// </summary>
        private bool allowSave;
        /// <summary>
        /// Blocks a second Apply while the first is still awaiting Save and navigation.
        /// </summary>
        private bool inprocess;
        /// <summary>
        /// The page registers itself before building the UI, so row dismiss handlers can find it. A
        /// newer instance overwrites the entry.
        /// </summary>
        public pgOptionalCampaignEntryGiven(npOptionalCampaign template,pgOptionalCampaignEntry ocPage)
        {
            Application.Current.Properties["pgOptionalCampaignEntryGiven"] = this;
            Title = AppLocalization.LBL_FREEITEMS;
            Icon = null;
            dTemplete = template;
            masterPage = ocPage;
            ConstructUI();
        }


        private void ConstructUI()
        {
            // ConstructUI reads the slip type right away, so "SLIP" must already hold an
            // NSProductSlip when the page is built.
            slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            lstItems = new ListView()
            {
                HorizontalOptions=LayoutOptions.FillAndExpand,
                VerticalOptions =LayoutOptions.FillAndExpand,
                SeparatorVisibility=SeparatorVisibility.None,
                HasUnevenRows=false,
                ItemTemplate=new DataTemplate(typeof(ItemTemplate)),
                IsGroupingEnabled=false,
                RowHeight=130,
            };

            lblnfo = new Label()
            {
                Margin=new Thickness(0,10,0,10),
                HorizontalOptions=LayoutOptions.FillAndExpand,
                HorizontalTextAlignment=TextAlignment.Center,
                TextColor=Color.White,
                FontSize=FontSizeHelper.GetFontSize(NSFontSize.Medium),
                FontAttributes=FontAttributes.Bold
            };

            StackLayout slay = new StackLayout()
            {
                VerticalOptions=LayoutOptions.FillAndExpand,
                HorizontalOptions=LayoutOptions.FillAndExpand,
                Spacing=0,
                Children=
                {
                    new StackLayout()
                    {
                        BackgroundColor=Colors.MainColor,
                        HorizontalOptions=LayoutOptions.FillAndExpand,
                        Children={lblnfo}
                    }
                    ,lstItems
                }

            };

            Content = slay;

            Icon = null;
            // Apply action: it refreshes allowSave through CalcDiscount, optionally checks stock,
            // then saves and pops the page. inprocess is cleared on every path that returns.
            ToolbarItems.Add(new ToolbarItem(
               "",
               null,
               new Action(async () =>
               {
                   if (inprocess)
                       return;
                   inprocess = true;

                   CalcDiscount();

                   if (allowSave)
                   {
                       // When boolean parameter P0942 is set, every positive-quantity condition
                       // item and given item must be covered by its warehouse balance. The
                       // warehouse comes from P0101 for sales orders and from the
                       // default-warehouse parameter otherwise.
                       if (ParamHelper.GetBoolParameterValue("P0942"))
                       {
                           string wh = "";
                           if (slip.Type == enumSlipType.SalesOrder)
                               wh = Convert.ToString(ParamHelper.GetParameterValue("P0101"));
                           else
                               wh = Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH));

                           foreach (var item in masterPage.conditionItems)
                           {
                               if (item.Quantity > 0)
                               {
                                   double b = AppVALVIVIO.odService.GetProductWarehouseBalance(item.Product, wh);
                                   // Scales the entered quantity by the unit ratio before
                                   // comparing it with balance b. For example, 3 with Denominator
                                   // 12 and Numerator 1 gives 36.
                                   double q = item.Quantity * item.Unit.Denominator / item.Unit.Numerator;
                                   if (b < q)
                                   {
                                       // The required quantity is appended to the format text
                                       // after a slash. The format arguments are code and name
                                       // joined by a comma, then the balance.
                                       OnNotify(new NSNotify() { Type = enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_INSUFICENTBALANCE + "/" + q.ToString(), item.Code + "," + item.Name, b) });
                                       inprocess = false;
                                       return;
                                   }
                               }
                           }

                           foreach (var item in items)
                           {
                               if (item.Quantity > 0)
                               {
                                   double b = AppVALVIVIO.odService.GetProductWarehouseBalance(item.Product, wh);
                                   double q = item.Quantity * item.Unit.Denominator / item.Unit.Numerator;
                                   if (b < q)
                                   {
                                       OnNotify(new NSNotify() { Type = enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_INSUFICENTBALANCE + "/" + q.ToString(), item.Code + "," + item.Name, b) });
                                       inprocess = false;
                                       return;
                                   }
                               }
                           }

                       }

                       // Saving happens before the pop, so the slip already holds the new lines
                       // when the previous page reappears.
                       await Save();
                       await Navigation.PopAsync();
                       GC.Collect(GC.MaxGeneration);
                   }
                   else
                   {
                       OnNotify(new NSNotify() { Type = enumNotifyType.Warn, Data = AppLocalization.WARN_QTYASDESERVED });
                   }
                   inprocess = false;
               }),
               ToolbarItemOrder.Default,
               0)
           {
               Text = AppLocalization.BTN_APPLY,
               Priority = 1,
               Order = ToolbarItemOrder.Primary
           });

            try
            {
                // Loads the given products for this template and slip type and publishes the list
                // to the master page before the first CalcDiscount.
                items = ConditionHelper.GetOCGivenProductList(dTemplete.OID,slip.Type);
                masterPage.givenItems = items;

                // ItemsSource is cleared and then reassigned between BeginRefresh and EndRefresh,
                // so the list rebinds to the new collection.
                lstItems.ItemsSource = null;
                lstItems.BeginRefresh();
                lstItems.ItemsSource = items;
                lstItems.EndRefresh();

                CalcDiscount();
            }
            catch (Exception ex)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = ex.Message });
                // On failure items becomes an empty list, so the Flag1 loops below still run
                // without a null list.
                if (items == null)
                    items = new List<NSProductTransaction>();
            }


            // found ends true only for Style 1 when no given item has FFold equal to 0; a null
            // FFold does not equal 0. For example, folds {2, null} keep found true, while {2, 0}
            // clear it.
            bool found = false;
            if (dTemplete.Style == 1)
            {
                found = true;
                foreach (var item in items)
                {
                   if (item.FFold == 0)
                   {
                      found = false;
                      break;  
                   }
                }

                if (found)
                {
                    foreach (var item in items)
                    {
                        // Inside this branch Style is 1, so this always sets Flag1 to false and
                        // locks every row's quantity controls.
                        item.Flag1 = !(dTemplete.Style == 1);
                    }

                    Icon = null;
                    // Adds a Quantity toolbar item for fold-driven entry. The handler is removed
                    // and then added so it stays attached once, even after repeated taps.
                    ToolbarItems.Add(new ToolbarItem(
                        "",
                        null,
                        new Action(async () =>
                        {
                            if (keypadQty == null)
                                keypadQty = new ppKeypad(enumKeypadType.Quantity);

                            keypadQty.isClosing = false;

                            keypadQty.ChangeType(enumKeypadType.Quantity);
                            keypadQty.OnDismiss -= KeypadQty_OnDismiss;
                            keypadQty.OnDismiss += KeypadQty_OnDismiss;

#pragma warning disable CS0168 // Variable is declared but never used
                            try { await PopupNavigation.Instance.PopAllAsync(true); } catch (Exception exPopAll) { };
                            try
                            {
                                await PopupNavigation.Instance.PushAsync(keypadQty, true);
                            }
                            catch (Exception exxPshAwt) { };
#pragma warning restore CS0168 // Variable is declared but never used
                        }),
                        ToolbarItemOrder.Default,
                        0)
                    {
                        Text = AppLocalization.LBL_QUANTITY,
                        Priority = 1,
                        Order = ToolbarItemOrder.Primary

                    });
                }
                else
                {
                    foreach (var item in items)
                    {
                        item.Flag1 = true;
                    }
                }
            }

            // Covers both a Style other than 1 and a Style 1 list that has an item with no fold,
            // leaving every row editable.
            if (!found)
            {
                foreach (var item in items)
                {
                    item.Flag1 = true;
                }
            }

        }

        /// <summary>
        /// Sets every condition and given item that has a fold to fold times the entered count. For
        /// example, FFold 2 with value 3 gives quantity 6. Items with a null FFold keep their
        /// quantity; the totals are then recalculated.
        /// </summary>
        private void KeypadQty_OnDismiss(object s, KeypadDismissEvent ev)
        {
            keypadQty.OnDismiss -= KeypadQty_OnDismiss;

            foreach (var item in masterPage.conditionItems)
            {
                if (item.FFold.HasValue)
                    item.Quantity = item.FFold.Value*keypadQty.value;
            }

            foreach (var item in masterPage.givenItems)
            {
                if (item.FFold.HasValue)
                    item.Quantity = item.FFold.Value * keypadQty.value;
            }


            CalcDiscount();
        }

        public void RefreshPage()
        {

        }

        /// <summary>
        /// Forwards to the application, so Application.Current must be an NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        /// <summary>
        /// Compares the deserved total from the master page with the given total, shows both on the
        /// header label and sets allowSave. Each early return leaves allowSave false and the label
        /// unchanged.
        /// </summary>
        private void CalcDiscount()
        {
  
            DeservedContainer container = masterPage.CalculateGiven();
            double deserved = container.Deserved;

            bool freed=false;

            double given = 0;
    
            // In Style 1, each condition item with a positive quantity and a positive fold needs
            // at least fold times container.Fold. For example, FFold 2 and Fold 3 require 6, so 5
            // blocks saving with a warning.
            if (dTemplete.Style == 1)
            {
                for (int i = 0; i < masterPage.conditionItems.Count; i++)
                {
                    if (masterPage.conditionItems[i].Quantity > 0 )
                    {
                        if (masterPage.conditionItems[i].FFold != null && masterPage.conditionItems[i].FFold>0)
                        {
                            if (masterPage.conditionItems[i].Quantity < masterPage.conditionItems[i].FFold * container.Fold)
                            {
                                allowSave = false;
                                OnNotify(new NSNotify() { Type = enumNotifyType.Warn, Data = AppLocalization.WARN_OCNFQTYINFOLD });
                                return;
                            }
                        }
                    }
                }
            }

            // A positive quantity counts toward given unless the item has a positive fold larger
            // than the quantity. For example, FFold 4 with quantity 3 adds nothing.
            for (int i = 0; i < masterPage.givenItems.Count; i++)
                {
                    bool fg = false;
                if (masterPage.givenItems[i].Quantity > 0)
                {
                    fg = true;
                    if (masterPage.givenItems[i].FFold != null && masterPage.givenItems[i].FFold > 0 )
                    {
                        if (masterPage.givenItems[i].Quantity < masterPage.givenItems[i].FFold)
                        {
                            fg = false;
                        }
                    }
                }
                else
                {
                    // A fold item left at zero or below sets freed, and freed later forces given
                    // to 0, so any empty fold item prevents deserved from matching.
                    if (masterPage.givenItems[i].FFold != null && masterPage.givenItems[i].FFold > 0)
                        freed= true;
                }
                if (fg)
                {
                    given += masterPage.givenItems[i].Quantity;
                }
            }

            if (freed)
                given = 0;


            // When the totals match in Style 1, the summed condition quantity must be a multiple
            // of container.MinQ. For example, MinQ 5 with total 12 leaves a remainder of 2 and
            // blocks saving. Because q is a double, a MinQ of 0 gives NaN, which also fails the
            // test.
            if (deserved == given && dTemplete.Style==1)
            {
                double q = 0;
                for (int i = 0; i < masterPage.conditionItems.Count; i++)
                {
                    if (masterPage.conditionItems[i].Quantity > 0)
                    {
                        q += masterPage.conditionItems[i].Quantity;
                    }
                }

                if (q % container.MinQ != 0)
                {
                    allowSave = false;
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warn, Data = "Set Miktarı Tam Olmalıdır!" });
                    return;
                }

            }

            // Builds one zero per configured quantity decimal. With 2 decimals the format is
            // "{0:#,###0.00}", so 1234.5 shows as 1,234.50 in the current culture.
            string p = "";
            int qd = (Application.Current.Properties["DPRM"] as DecimalParameters).QuantityDecimals;
            for (int i = 0; i < qd; i++)
                p += "0";


            lblnfo.Text = AppLocalization.LBL_DESERVED +" / "+ AppLocalization.LBL_GIVEN + " = " + string.Format("{0:#,###0." + p + "}", deserved)+" / "+ string.Format("{0:#,###0." + p + "}", given);

            // This is the only place allowSave becomes true.
            allowSave = deserved == given;
        }


        /// <summary>
        /// Appends the campaign's condition and given lines to the slip. The short delay with
        /// ConfigureAwait(false) lets the rest continue off the caller's context.
        /// </summary>
        private async Task Save()
        {

            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            DeservedContainer container = masterPage.CalculateGiven();

            // One set id is shared by every line added in this call, which ties the condition and
            // given lines together as one campaign set.
            Guid setId = Guid.NewGuid();

            using (IProgressDialog progress = UserDialogs.Instance.Progress())
            {
                progress.Title = null;

                foreach (var item in masterPage.conditionItems)
                {
                    if (item.Quantity > 0)
                    {
                        // Only a zero UnitPrice is filled in. A VAT-inclusive price becomes
                        // VATPrice and is divided by (VAT + 100) / 100 for UnitPrice; otherwise
                        // the price is UnitPrice and is multiplied by that factor for VATPrice.
                        if (item.UnitPrice == 0)
                        {
                            ProductPriceAndVAT p = ConditionHelper.GetProductPrice(item, slip);
                            if (p != null)
                            {
                                if (p.IsVATInc)
                                {
                                    item.VATPrice = p.Price;
                                    item.UnitPrice = p.Price / ((item.VAT + 100) / 100);
                                }
                                else
                                {
                                    item.UnitPrice = p.Price;
                                    item.VATPrice = p.Price * ((item.VAT + 100) / 100);
                                }
                            }
                        }

                        // The campaign stamp uses the fold from a fresh CalculateGiven, not the
                        // item's own fold, and clears MaturityGroup before CalcItemDiscount runs.
                        item.OptionalCampaign = dTemplete.OID;
                        item.FFold =container.Fold;
                        item.SetGuid = setId;
                        item.DueDay = 1;
                        item.IsInSlip = true;
                        item.MaturityGroup = null;
                        item.CalcItemDiscount();

                        // Picks the first maturity entry, in list order, whose day is positive and
                        // not before the slip's due day, or the last entry if none qualifies. For
                        // example, days [30, 60, 90] with slip due day 45 give 60, and due day 100
                        // gives 90.
                        if (item.MaturityGroup== null && item.MaturityList.Count > 0)
                        {
                            int s = 0;
                            int mIndex = -1;
                            for (int i = 0; i < item.MaturityList.Count; i++)
                            {
                                if (item.MaturityList[i].MaturityDay > s && item.MaturityList[i].MaturityDay >= slip.DueDay)
                                {
                                    mIndex = i;
                                    s = item.MaturityList[i].MaturityDay;
                                    break;
                                }

                            }

                            if (mIndex != -1)
                            {
                                item.MaturityGroup = item.MaturityList[mIndex];
                                item.DueDay = item.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                item.MaturityGroup = item.MaturityList[item.MaturityList.Count - 1];
                                item.DueDay = item.MaturityGroup.MaturityDay;
                            }

                        }

                        // The transaction object itself is added, so later edits to it on the
                        // master page also change the slip line.
                        slip.Items.Add(item);
                    }
                }

                // Given lines get the same stamp but are marked free, have FDiscount and FGiven
                // cleared, and skip CalcItemDiscount and maturity selection.
                foreach (var item in items)
                {
                    if (item.Quantity > 0)
                    {
                        if (item.UnitPrice == 0)
                        {
                            ProductPriceAndVAT p = ConditionHelper.GetProductPrice(item, slip);
                            if (p != null)
                            {
                                if (p.IsVATInc)
                                {
                                    item.VATPrice = p.Price;
                                    item.UnitPrice = p.Price / ((item.VAT + 100) / 100);
                                }
                                else
                                {
                                    item.UnitPrice = p.Price;
                                    item.VATPrice = p.Price * ((item.VAT + 100) / 100);
                                }
                            }
                        }

                        item.OptionalCampaign = dTemplete.OID;
                        item.FFold = container.Fold;
                        item.SetGuid = setId;
                        item.FDiscount = null;
                        item.FGiven = null;
                        item.IsFree = true;
                        item.DueDay = 1;
                        item.IsInSlip = true;
                        item.MaturityGroup = null;
                        slip.Items.Add(item);
                    }
                }
            }

        }

        /// <summary>
        /// Drops this page's keypad reference; the instance stored under "OCKeypad" stays in
        /// Properties until OnAppearing replaces it.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (keypad!=null)
            {
                keypad.OnDismiss -= delegate (object s, KeypadDismissEvent e) { };
                keypad = null;
            }
            base.OnDisappearing();
        }

        ppKeypad keypad;
        /// <summary>
        /// Creates a fresh keypad on each appearance and publishes it for the rows, then
        /// recalculates so the header reflects quantities changed on the master page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            keypad = new ppKeypad(enumKeypadType.Quantity);
            Application.Current.Properties["OCKeypad"] = keypad;
            CalcDiscount();
        }

    }
}

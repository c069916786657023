/*
 * Builds and runs the editing panel for one line item of the slip stored in
 * Application.Current.Properties under "SLIP". The constructor lays out controls for quantity,
 * unit, price, maturity, discounts, return reason and free items, and binds them by property name
 * to whichever NSProductTransaction later becomes the BindingContext. SetBindingContext is the
 * per-item entry point: it stores the item in pd, recalculates it through CalcItem or
 * CalcInSlipItem, then sets BindingContext and fills limit hints and MDW-driven labels. Edits go
 * through transparent buttons laid over entries; these open ppKeypad popups whose dismiss handlers
 * validate the keyed value and then write it to pd. The handlers read pd, so SetBindingContext
 * must have run first; other inputs come from the "IDFS", "UNTACCS", "PROPOSAL_ITEMS", "PNDSP" and
 * "CONTENTPAGE" properties and from ParamHelper flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.UI;
using teltaRia.Core;
using teltaRia.Core.Helpers;
using Xamarin.Forms;
using teltaRia.Pages.Popups;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using mobileNSCoreLib.Objects;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Services;
using System.Threading.Tasks;

namespace teltaRia.Pages
{
    /// <summary>
    /// A ContentView hosted by the pgSlipItems passed to the constructor. It calls back into that
    /// page's DisplayAlert, OnNotify, HideMenuAction, filterObject and RefreshItems.
    /// </summary>
    public class pgSlipItemDetail : ContentView
    {
        /// <summary>
        /// Holds one entry per discount type in the "IDFS" list, in the same order. A type whose
        /// state parameter is "03" gets a null placeholder, so index i here still matches
        /// discounts[i] and pd.DiscountLines[i] when SetBindingContext restyles the captions.
        /// SetBindingContext indexes this list up to pd.DiscountLines.Count, so an item may not
        /// carry more discount lines than there are discount types.
        /// </summary>
        List<Label> discountLabels = new List<Xamarin.Forms.Label>();
        /// <summary>
        /// Stays empty unless MDW holds ViewOID = -2 rows. In that case the constructor creates one
        /// label per row sharing the first row's Numeric1, and SetBindingContext fills them in row
        /// order. The count is fixed at construction, so any surplus template rows for a product
        /// are skipped.
        /// </summary>
        List<Label> customLabels = new List<Xamarin.Forms.Label>();
        /// <summary>
        /// Runs once per panel. It reads the slip and parameters to decide visibility and
        /// enablement. SetBindingContext re-evaluates only some of these per item: price editing,
        /// unit access, the free row and the maturity controls. Requires "SLIP", "IDFS" and
        /// "UNTACCS" to be present in Application.Current.Properties.
        /// </summary>
        public pgSlipItemDetail(pgSlipItems slipItemsPage)
        {
            pageSlipItems = slipItemsPage;

            // Loaded once and shared by the reason picker and by SetBindingContext, which looks up
            // the default reason code from parameter P0340 in this same list.
            rlist = AppVALVIVIO.odService.GetReturnReasons();
            // Hard cast: construction throws if "SLIP" is missing or holds another type.
            var currentSlip = (teltaRia.Core.Objects.NSProductSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];
            var rowStackStyle = new Style(typeof(StackLayout))
            {
                Setters =
                                {
                                    new Setter { Property = StackLayout.OrientationProperty, Value = StackOrientation.Vertical },
                                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = StackLayout.SpacingProperty, Value = 0 },
                                }
            };

            // Caption style for row titles such as price, maturity and discount codes.
            // SetBindingContext resets discount captions and the price caption to this same grey
            // before it highlights limits.
            var entryLabelStyle = new Style(typeof(Label))
            {
                Setters =
                                {
                                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = Xamarin.Forms.Label.TextColorProperty, Value = Core.Helpers.Colors.MediumGrey },
                                    new Setter { Property = Xamarin.Forms.Label.VerticalTextAlignmentProperty, Value = TextAlignment.End },
                                    new Setter { Property = View.MarginProperty, Value = new Thickness(0, 0, 0, 0) }
                                }
            };

            var entryStyle = new Style(typeof(Label))
            {
                Setters =
                                {
                                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                }
            };

            // Transparent, borderless style for the overlay buttons. Each one shares a Grid cell
            // with an Entry, so the entry's bound text shows through while taps land on the button
            // and open a keypad.
            var btnStyle = new Style(typeof(Button))
            {
                Setters =
                                {
                                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.Transparent },
                                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = Button.BorderWidthProperty, Value = 0 },
                                    new Setter { Property = Button.BorderColorProperty, Value = Color.White },
                                }
            };

            var label_1 = new Label
            {
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#696969")
            };
            var label_2 = new Label
            {
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.VerySmall),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#696969")
            };

            // The quantity entry and its overlay button both default to row 0, column 0 of
            // Quantitygrid. The button is added later, so it is drawn on top and receives the
            // taps.
            Entry q = new Entry { WidthRequest = 75, Keyboard = Keyboard.Numeric };
            btQuantity = new Button { WidthRequest = 75, Style = btnStyle };
            btQuantity.Clicked += BtQuantity_Clicked;

            Grid Quantitygrid = new Grid
            {
                Padding = new Thickness(0, 0, 0, 0),
                WidthRequest = 75,
                Children = {
                                { q },
                                { btQuantity }
                            }
            };

            // Same overlay pattern for the free quantity, handled by BtQuantityFree_Clicked and
            // Keypadqfree_OnDismiss.
            Entry qf = new Entry { WidthRequest = 75, Keyboard = Keyboard.Numeric };
            btQuantityfree = new Button { WidthRequest = 75, Style = btnStyle };
            btQuantityfree.Clicked += BtQuantityFree_Clicked;

            Grid Quantityfreegrid = new Grid
            {
                Padding = new Thickness(0, 0, 0, 0),
                WidthRequest = 75,
                Children = {
                                { qf },
                                { btQuantityfree }
                            }
            };
            // The unit picker's enablement comes from the "UNTACCS" property, and a light blue
            // background marks it as locked. SetBindingContext re-reads this flag for every item
            // and may lock the picker further.
            btnUnit = new Picker { Style = Styles.PickerStyle, WidthRequest = 70 };

            btnUnit.IsEnabled = Convert.ToBoolean(Xamarin.Forms.Application.Current.Properties["UNTACCS"]);
            if (!btnUnit.IsEnabled)
                btnUnit.BackgroundColor = Color.FromHex("#BBDEFB");

            // Acts as a caption beside the free-quantity grid. Its text becomes "TALEP" instead of
            // "BDL" when the slip's IsGALDAVIKTalep flag is set.
            Button BtnNP = new Button { Style = Styles.ButtonStyleThemeOrange, Text = "BDL", IsEnabled = false };

            if(currentSlip.IsGALDAVIKTalep)
            {
                BtnNP.Text = "TALEP";
            }

            imgBarcode = new Image();

            edPrice = new Entry { Style = entryStyle, Keyboard = Keyboard.Numeric };

            // Sales orders use one parameter for price editing and every other slip type uses
            // another. The entry mirrors the button so both are enabled or both disabled;
            // SetBindingContext recomputes this per item and can disable both.
            btPrice = new Button { Style = btnStyle, IsEnabled = ParamHelper.GetBoolParameterValue(currentSlip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPEDITPRICE : ParamHelper.PRM_INVWYBILLEDITPRICE) };
            edPrice.IsEnabled = btPrice.IsEnabled;
            btPrice.Clicked += BtPrice_Clicked;

            Grid edPricegrid = new Grid
            {
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                                { edPrice },
                                { btPrice }
                            }
            };

            // The alternative-price picker only gets its handler, and only appears in the price
            // row, when P1112 is on. SetBindingContext fills its items per item.
            btnPrice = new Picker { Style = Styles.PickerStyle, MinimumWidthRequest = 50, HorizontalOptions = LayoutOptions.FillAndExpand };
            if(ParamHelper.GetBoolParameterValue("P1112"))
                btnPrice.SelectedIndexChanged += BtnPrice_SelectedIndexChanged;

            lblprice = new Label { Text = AppLocalization.LBL_PRICE, Style = entryLabelStyle };
            // Due-day editing follows the sales-order or other-slip parameter here.
            // SetBindingContext overrides IsEnabled per item to true only when the item has no
            // maturity list.
            edtDueDay = new Entry { Style = entryStyle, Keyboard = Keyboard.Numeric, IsEnabled = ParamHelper.GetBoolParameterValue(currentSlip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPDUEDAY : ParamHelper.PRM_INVWYBILLDUEDAY) };

            Label salesLabel = new Label() { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Label baseLabel = new Label() { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            // Placed only in the fixed info card (the non-MDW layout). SetBindingContext hides it
            // and shows it only when an MDW quantity bound row exists.
            lbmdwtext = new Label() { TextColor = Color.White, FontAttributes = FontAttributes.Bold };

            btnMaturity = new Picker { Style = Styles.PickerStyle, MinimumWidthRequest = 50, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnReason = new Picker { Style = Styles.PickerStyle, MinimumWidthRequest = 50, HorizontalOptions = LayoutOptions.FillAndExpand };

            Label vatlb = new Label() { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Label unit1lb = new Label() { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Label unit2lb = new Label() { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Label unit3lb = new Label() { TextColor = Color.White, FontAttributes = FontAttributes.Bold };

            swFree = new Switch();

            // Visible only while the bound item's IsInSlip is true (see the binding below), so
            // lines not yet added to the slip cannot be removed here.
            Button BtRemove = new Button { Text = AppLocalization.BTN_REMOVE, Style = Styles.ButtonStyleThemeRed };

            // The detail button appears only when P0698 is non-empty and is not literally the
            // "{link}/{ProductCode}.png" template. Its handler substitutes the product code into
            // the same parameter.
            var detailurl = Core.Helpers.ParamHelper.GetStringParameterValue("P0698");
            Button btdetailimage = new Button { Text = "DETAY", Style = Styles.ButtonStyleThemeGreen,WidthRequest = 80 };
            btdetailimage.IsVisible = false;
            if (!string.IsNullOrEmpty(detailurl) && detailurl != "{link}/{ProductCode}.png")
            {
                btdetailimage.IsVisible = true;
            }
            btdetailimage.Clicked += Btdetailimage_Clicked;

            BtRemove.Clicked += BtRemove_Clicked;
            BtRemove.SetBinding(View.IsVisibleProperty, "IsInSlip");

            vatlb.SetBinding(Label.TextProperty, "FormattedVATRate");
            unit1lb.SetBinding(Label.TextProperty, "FormattedUnit1");
            unit2lb.SetBinding(Label.TextProperty, "FormattedUnit2");
            unit3lb.SetBinding(Label.TextProperty, "FormattedUnit3");

            // label_1 and label_2 form the header and show Label1 and Name of the bound item.
            label_1.SetBinding(Label.TextProperty, "Label1");
            label_2.SetBinding(Label.TextProperty, "Name");

            // Binds VATPrice or UnitPrice according to the slip's IsVATIncluded at construction
            // time. ChangeVATFlag rebinds the entry if that flag changes later.
            if (currentSlip.IsVATIncluded)
                edPrice.SetBinding(Entry.TextProperty, "VATPrice");
            else
                edPrice.SetBinding(Entry.TextProperty, "UnitPrice");

            q.SetBinding(Entry.TextProperty, "Quantity");
            swFree.SetBinding(Switch.IsToggledProperty, "IsFree");

            // The keypad buttons and the entries for both quantity and free quantity follow
            // CanEditQuantity. Turning it off blocks keypad entry as well as typing.
            btQuantity.SetBinding(View.IsEnabledProperty, "CanEditQuantity");
            q.SetBinding(View.IsEnabledProperty, "CanEditQuantity");

            qf.SetBinding(Entry.TextProperty, "QuantityFree");
            btQuantityfree.SetBinding(View.IsEnabledProperty, "CanEditQuantity");
            qf.SetBinding(View.IsEnabledProperty, "CanEditQuantity");

            edtDueDay.SetBinding(Entry.TextProperty, "DueDay");

            // SelectedItem is bound, so SelectedIndexChanged fires not only on user picks but also
            // whenever the binding changes the selection, for example when a new BindingContext is
            // applied. BtnUnit_SelectedIndexChanged therefore also runs on those changes.
            btnUnit.SetBinding(Picker.ItemsSourceProperty, "Units");
            btnUnit.SetBinding(Picker.SelectedItemProperty, "Unit");
            btnUnit.ItemDisplayBinding = new Binding("Name");
            btnUnit.SelectedIndexChanged += BtnUnit_SelectedIndexChanged;

            // SetBindingContext and Keypadq_OnDismiss reapply these two bindings after the item's
            // MaturityList may have been replaced, so the picker shows the current list and
            // selection.
            btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
            btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");
            btnMaturity.ItemDisplayBinding = new Binding("Name");

            salesLabel.SetBinding(Label.TextProperty, "FormattedSalesPrice");

            baseLabel.SetBinding(Label.TextProperty, "FormattedBasePrice");

            // The reason list is assigned directly, not bound, so every item sees the same
            // reasons; only the selection is bound to Reason.
            btnReason.ItemsSource = rlist;
            btnReason.SetBinding(Picker.SelectedItemProperty, "Reason");
            btnReason.ItemDisplayBinding = new Binding("Name");

            var discounts = (List<npDiscountType>)Xamarin.Forms.Application.Current.Properties["IDFS"];

            StackLayout discountGridRow1 = new StackLayout() { Spacing = 6, Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            // Builds one row per discount type. State parameters are read only for the first ten
            // types. Later types keep an empty state, which is neither "03" nor "01", so their
            // rows are shown but read-only.
            for (int i = 0; i < discounts.Count; i++)
            {
                string state = "";
                if (i == 0)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK1STATE);
                else if (i == 1)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK2STATE);
                else if (i == 2)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK3STATE);
                else if (i == 3)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK4STATE);
                else if (i == 4)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK5STATE);
                else if (i == 5)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK6STATE);
                else if (i == 6)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK7STATE);
                else if (i == 7)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK8STATE);
                else if (i == 8)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK9STATE);
                else if (i == 9)
                    state = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK10STATE);

                // State "03" hides the row and leaves a null placeholder. "01" makes it editable
                // if the type is also IsEditable. Any other value shows it read-only.
                if (state != "03")
                {
                    // Each caption is kept in discountLabels so SetBindingContext can append
                    // Min/Max hints and recolor it.
                    var itm = new Xamarin.Forms.Label { Style = entryLabelStyle, Text = discounts[i].Code };
                    discountLabels.Add(itm);

                    var disEntry = new Xamarin.Forms.Entry { Style = entryStyle };
                    // Binds by position: i = 0 binds "Dis1" and i = 2 binds "Dis3". The binding is
                    // two-way, so text typed in the entry flows back to the item.
                    disEntry.SetBinding(Entry.TextProperty, "Dis" + (i + 1) + "", BindingMode.TwoWay);

                    // CommandParameter carries the zero-based discount index. Btnt_Clicked reads
                    // it to know which DisN and which DiscountLines entry to change.
                    var disButton = new Button { Style = btnStyle, CommandParameter = i };
                    disButton.IsEnabled = discounts[i].IsEditable;
                    if (disButton.IsEnabled)
                        disButton.IsEnabled = state == "01";
                    if (disButton.IsEnabled)
                    {
                        // Removing before adding guarantees a single subscription on this button.
                        disButton.Clicked -= Btnt_Clicked;
                        disButton.Clicked += Btnt_Clicked;
                    }
                    // The entry follows the button, so typing is allowed exactly when keypad entry
                    // is.
                    disEntry.IsEnabled = disButton.IsEnabled;

                    var sqlGrid = new Grid
                    {
                        Padding = new Thickness(0, 0, 0, 0),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                                { disEntry },
                                { disButton }
                            },
                    };

                    var stackdiscount = new StackLayout { Style = rowStackStyle, Children = { itm, sqlGrid } };

                    discountGridRow1.Children.Add(stackdiscount);
                }
                else
                {
                    // The null placeholder keeps later indexes aligned with discounts and
                    // DiscountLines.
                    discountLabels.Add(null);
                }
            }

            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };

            // A semi-transparent overlay with a spinner. It is added after detailrow in the
            // AbsoluteLayout, so it is drawn above it. SetBindingContext shows it during
            // recalculation.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 60),
                Children = {indicator}
            };

            lyFreeRow = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    Quantityfreegrid,
                    new Label{Text="x",VerticalTextAlignment= TextAlignment.Center},
                    BtnNP

                }
            };
            // The free-quantity row is shown when P0899 is on, otherwise when BTTTALEPMIK is on.
            // SetBindingContext may override this per item when P0899 is on.
            lyFreeRow.IsVisible = ParamHelper.GetBoolParameterValue("P0899");
            if (!lyFreeRow.IsVisible)
            {
                lyFreeRow.IsVisible = ParamHelper.GetBoolParameterValue("BTTTALEPMIK");
            }

            StackLayout Customrow = null;

            // Chooses between a data-driven info card and a fixed one. With MDW ViewOID = -2 rows,
            // the card gets one label per template row plus a divider after each. Otherwise it
            // shows the MDW bound text, then sales price, base price, VAT and three unit labels,
            // each followed by a grey divider.
            if (AppVALVIVIO.odService.IsRecordExists("MDW", " ViewOID = -2"))
            {
                Customrow = new StackLayout { Padding = new Thickness(0, 10, 0, 0), BackgroundColor = Color.FromHex("#81C784"), Style = rowStackStyle };
                // orderno takes Numeric1 of whichever ViewOID = -2 row the query returns first and
                // stays 0 if none is read. The .Value call expects that column to be non-null.
                int orderno = 0;
                using (IDbQuery d = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Numeric1 from MDW where ViewOID = -2 LIMIT 1")))
                {
                    if (d.Read())
                    {
                        orderno = d.GetValueInt32(0).Value;
                    }
                }
                // Only the number of rows matters here: each row adds one empty label, and
                // SetBindingContext fills the text per product.
                using (IDbQuery d = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from MDW where ViewOID = -2 and Numeric1={0}", orderno)))
                {
                    while (d.Read())
                    {
                        customLabels.Add(new Xamarin.Forms.Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold });
                    }
                }
                foreach (var l in customLabels)
                {
                    Customrow.Children.Add(l);
                    Customrow.Children.Add(new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray });
                }
            }
            else
            {
                Customrow = new StackLayout { Padding = new Thickness(0, 10, 0, 0), BackgroundColor = Color.FromHex("#81C784"), Style = rowStackStyle };
                Customrow.Children.Add(lbmdwtext);

                Customrow.Children.Add(salesLabel);
                Customrow.Children.Add(new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray });
                Customrow.Children.Add(baseLabel);
                Customrow.Children.Add(new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray });
                Customrow.Children.Add(vatlb);
                Customrow.Children.Add(new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray });
                Customrow.Children.Add(unit1lb);
                Customrow.Children.Add(new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray });
                Customrow.Children.Add(unit2lb);
                Customrow.Children.Add(new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray });
                Customrow.Children.Add(unit3lb);
                Customrow.Children.Add(new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray });
            }

            // The price row includes the alternative-price picker only when P1112 is on, matching
            // the handler wiring above.
            StackLayout priceStackLayout = null;
            if (ParamHelper.GetBoolParameterValue("P1112"))
            {
                priceStackLayout = new StackLayout
                {
                    Style = rowStackStyle,
                    Children = { lblprice, edPricegrid, btnPrice }
                };
            }
            else
            {
                priceStackLayout = new StackLayout
                {
                    Style = rowStackStyle,
                    Children = { lblprice, edPricegrid }
                };
            }

            // Vertical layout: a header with the names and detail button, a divider, then a
            // scrolling body. The body holds, in order, quantity x unit, the free row, price,
            // maturity with due day, discounts, return reason, free switch, remove button, info
            // card and barcode image.
            StackLayout detailrow = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                            new StackLayout {
                            Orientation = StackOrientation.Horizontal,
                            Spacing = 0,
                            Padding = new Thickness(10, 4, 2, 0),
                            Children = {
                                new StackLayout {
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.StartAndExpand,
                                        Spacing = 0,
                                        Children = { label_1, label_2, btdetailimage }
                                        }
                                        }
                                     },
                          new BoxView { BackgroundColor = Color.FromHex("#EAEAEA"), HeightRequest = 1},
                          new ScrollView
                          {
                              Content = new StackLayout
                              {
                                  Padding = new Thickness(10, 4, 8, 10),
                                  Orientation = StackOrientation.Vertical,
                                  Spacing = 0,
                                  HorizontalOptions = LayoutOptions.FillAndExpand,
                                  VerticalOptions = LayoutOptions.FillAndExpand,
                                  Children = {
                                    new StackLayout {
                                        // Visible under the same due-day parameter that enables
                                        // edtDueDay, so maturity and due day are hidden together.
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.Center,
                                        Spacing = 10,
                                        Children = { Quantitygrid, new Label{Text="X",VerticalTextAlignment= TextAlignment.Center}, btnUnit }
                                        },
                                    lyFreeRow,
                                    priceStackLayout,
                                    new StackLayout {
                                        Style = rowStackStyle,
                                        IsVisible = Core.Helpers.ParamHelper.GetBoolParameterValue(currentSlip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPDUEDAY : ParamHelper.PRM_INVWYBILLDUEDAY),
                                        Children = { new Label { Text = AppLocalization.LBL_MATURITY, Style = entryLabelStyle }, new StackLayout{ VerticalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, HorizontalOptions=LayoutOptions.FillAndExpand, Children = {btnMaturity,edtDueDay}}}
                                    },
                                    discountGridRow1,
                                    new StackLayout {
                                        Style = rowStackStyle,
                                        IsVisible = currentSlip.Type == enumSlipType.SalesReturnDispatch || currentSlip.Type == enumSlipType.SalesReturnInvoice,
                                        Children = { new Label { Text = AppLocalization.LBL_REASON, Style = entryLabelStyle }, btnReason}
                                    },
                                    new StackLayout {
                                        Style = rowStackStyle,
                                        IsVisible = (currentSlip.Type != enumSlipType.SalesReturnDispatch && currentSlip.Type != enumSlipType.SalesReturnInvoice && (Core.Helpers.ParamHelper.GetBoolParameterValue("P0642"))),
                                        Children = { new Label { Text = AppLocalization.LBL_FREE, Style = entryLabelStyle },  swFree  }
                                    },
                                    BtRemove,
                                    new Frame
                                    {
                                        Margin = new Thickness(4, 10, 4, 10),
                                        HasShadow = Styles.HasCardGroupShadow,
                                        BackgroundColor = Color.FromHex("#81C784"),
                                        BorderColor=Color.Gray,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Content = Customrow
                                    },
                                    imgBarcode
                                }
                            }
                        }
                    }
                };

        // Proportional bounds of (1, 1, 1, 1) with AbsoluteLayoutFlags.All make each child fill
        // the whole layout, so stackind covers detailrow exactly.
        AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
        AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

        AbsoluteLayout.SetLayoutBounds(detailrow, new Rectangle(1, 1, 1, 1));
        AbsoluteLayout.SetLayoutFlags(detailrow, AbsoluteLayoutFlags.All);
        
        Content = new AbsoluteLayout { Children = { detailrow, stackind } };

    }

        /// <summary>
        /// Writes the picked alternative price to pd: VATPrice on VAT-inclusive slips, UnitPrice
        /// otherwise. It reads the slip flag at pick time. Marking IsPriceModified makes
        /// BtnUnit_SelectedIndexChanged and CalcItem keep this price instead of reloading the list
        /// price.
        /// </summary>
        void BtnPrice_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (btnPrice.SelectedItem != null)
            {
                var slip = (Xamarin.Forms.Application.Current.Properties["SLIP"] as NSProductSlip);

                if (slip.IsVATIncluded)
                {                     
                    pd.VATPrice = Convert.ToDouble(Convert.ToString(btnPrice.SelectedItem));
                }
                else
                    pd.UnitPrice = Convert.ToDouble(Convert.ToString(btnPrice.SelectedItem));

                pd.IsPriceModified = true;
                // Clearing the selection lets the same price be picked again. The event this
                // raises exits at the null check.
                btnPrice.SelectedItem = null;
            }
        }

        /// <summary>
        /// Opens the product detail link in the system browser or handler. It does nothing when no
        /// item is set or P0698 is empty.
        /// </summary>
        private void Btdetailimage_Clicked(object sender, EventArgs e)
        {
            if (pd != null)
            {
                var detailurl = Core.Helpers.ParamHelper.GetStringParameterValue("P0698");
                if (!string.IsNullOrEmpty(detailurl))
                {
                    try
                    {
                        // Replaces the {ProductCode} placeholder with pd.Code. If the Uri
                        // constructor rejects the result, the exception is shown as an alert.
                        Launcher.OpenAsync(new Uri(detailurl.Replace("{ProductCode}", pd.Code)));
                    }
                    catch (Exception ee)
                    {
                        (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() {Type= mobileNSCoreLib.Objects.enumNotifyType.Alert,Data=ee.Message });
                    }
                }
            }
        }

        private async void BtRemove_Clicked(object sender, EventArgs e)
        {
            // Asks for confirmation on the parent page; declining leaves the slip untouched.
            bool remove = await pageSlipItems.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ASKDELETERECORD, AppLocalization.BTN_YES, AppLocalization.BTN_NO);
            if (remove)
            {
                var currentSlip = (NSProductSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];

                // Optional-campaign items are removed as a set: every other item with the same
                // OptionalCampaign and SetGuid is removed too. pd.SetGuid.Value expects campaign
                // items to carry a SetGuid.
                if (pd.OptionalCampaign != null)
                {
                    var setGuid = pd.SetGuid.Value;
                    var again = true;
                    // Removing inside foreach would invalidate the enumerator, so each pass
                    // removes at most one match, breaks out and starts again. The loop ends on a
                    // pass with no match. With two other items in the set, two passes remove one
                    // each and a third finds none.
                    while (again)
                    {
                        again = false;
                        foreach (var _pd in currentSlip.Items)
                        {
                            if (_pd != pd && _pd.OptionalCampaign == pd.OptionalCampaign && _pd.SetGuid == setGuid)
                            {
                                again = true;
                                currentSlip.Items.Remove(_pd);
                                break;
                            }
                        }
                        currentSlip.Items.Remove(pd);
                    }
                }
                else
                {
                    currentSlip.Items.Remove(pd);
                }

                // The parent then hides its action menu, flags its filter as changed and
                // refreshes, so its list reflects the smaller slip.
                pageSlipItems.HideMenuAction?.Invoke();
                pageSlipItems.filterObject.IsChanged = true;
                pageSlipItems.RefreshItems();
            }
        }

        /// <summary>
        /// Checks the current quantity against quotas expressed in the sales unit and, unless the
        /// price was set by hand, reloads price and VAT for the selected unit. The item comes from
        /// BindingContext, not from the pd field.
        /// </summary>
        private void BtnUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            NSProductTransaction pd = this.BindingContext as NSProductTransaction;
            var currentSlip = (NSProductSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];

            // A null unit, for example while the binding is being cleared, skips all checks and
            // pricing.
            if (pd.Unit != null)
            {
                // When the integer value of PRDQTYMAXASFOLD is above 1, quotas come from MDW keyed
                // by that value, the product code and the unit name, with Min as the lower bound
                // and Fold as the upper bound. A breach only alerts and returns, leaving quantity
                // and price untouched.
                if (ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD") > 1)
                {
                    var qtyquata = AppVALVIVIO.odService.GetProductQtyQuataMDW(ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD"), pd.Code, pd.Unit.Name);
                    if (qtyquata != null)
                    {
                        if (pd.Quantity < qtyquata.Min || pd.Quantity > qtyquata.Fold)
                        {
                            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = $"Min. Max.Miktar kuralına uyulmadı! Min./Max. Miktar {qtyquata.Min}{qtyquata.Fold}" });
                            return;
                        }
                    }
                }
                else
                {
                    // Otherwise quotas are read per product. A Min of 0 or less disables every
                    // quantity check in this branch.
                    var qtyquata = AppVALVIVIO.odService.GetProductQtyQuata(pd.Product);
                    if (qtyquata.Min > 0)
                    {
                        NSProductUnit punit = null;

                        // Quotas are expressed in the sales unit: eSalesUnit when set, otherwise
                        // sSalesUnit. The conversion below expects Find to return a match.
                        if (pd.eSalesUnit != null)
                            punit = pd.Units.Find((_u) =>
                            {
                                return _u.OID == pd.eSalesUnit.Value;
                            });
                        else
                            punit = pd.Units.Find((_u) =>
                            {
                                return _u.OID == pd.sSalesUnit;
                            });

                        // Converts the quantity from the selected unit into the sales unit.
                        // Example: quantity 2 in a unit with Denominator 12 and Numerator 1, sales
                        // unit with Numerator 1 and Denominator 1, gives 2 * 12 / 1 * 1 / 1 = 24.
                        double qty_1 = pd.Quantity * pd.Unit.Denominator / pd.Unit.Numerator * punit.Numerator / punit.Denominator;
                        if (qty_1 < qtyquata.Min)
                        {
                            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = string.Format(AppLocalization.ERR_MINQTYLIMIT, qtyquata.Min, punit.Name) });
                            // Unlike the MDW branch, a failed check here clears the quantity to 0
                            // before returning, and the price is not reloaded.
                            pd.Quantity = 0; //clear quantity
                            return;
                        }

                        if (qtyquata.Fold > 0)
                        {
                            // When the boolean reading of PRDQTYMAXASFOLD is true, Fold is a
                            // maximum; otherwise Fold is a required multiple. With Fold 12: as a
                            // multiple, 30 fails (30 % 12 = 6) and 36 passes; as a maximum, 30
                            // fails and 12 passes.
                            if (ParamHelper.GetBoolParameterValue("PRDQTYMAXASFOLD"))
                            {
                                if (qty_1 > qtyquata.Fold)
                                {
                                    (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = $"Max.Miktar kuralına uyulmadı! Min.Miktar. {qtyquata.Fold}{punit.Name}" });
                                    pd.Quantity = 0; //clear quantity
                                    return;
                                }
                            }
                            else
                            {
                                if (qty_1 % qtyquata.Fold != 0)
                                {
                                    (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = string.Format(AppLocalization.ERR_PRDFOLDLIMIT, qtyquata.Fold, punit.Name  ) });
                                    pd.Quantity = 0; //clear quantity
                                    return;
                                }
                            }
                        }
                    }
                }

                // A hand-set price survives unit changes. Otherwise price, VAT rate and VAT
                // inclusion come fresh from ConditionHelper for the new unit, and the other of
                // UnitPrice and VATPrice is derived from the returned one using the VAT rate.
                if (!pd.IsPriceModified)
                {
                    var productPrice = Core.Helpers.ConditionHelper.GetProductPrice(pd, currentSlip);
                    pd.VAT = productPrice.VAT;
                    pd.IsVATIncluded = productPrice.IsVATInc;
                    if (pd.IsVATIncluded)
                    {
                        pd.VATPrice = productPrice.Price;
                        pd.UnitPrice = Convert.ToDouble(pd.VATPrice) / ((pd.VAT + 100) / 100);
                    }
                    else
                    {
                        pd.UnitPrice = (double)productPrice.Price;
                        pd.VATPrice = Convert.ToDouble(pd.UnitPrice) * ((pd.VAT + 100) / 100);
                    }

                    // A discountless price wipes every discount line: rate 0, limit, discount and
                    // given values cleared, and IsModified set so the reset is treated as an
                    // explicit value.
                    if (productPrice.Discountless)
                    {
                        foreach (var item in pd.DiscountLines)
                        {
                            item.Rate = 0;
                            item.GivenLimit = null;
                            item.Discount = null;
                            item.Given = null;
                            item.IsModified = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the quantity keypad. It is integer-only when the current unit is not divisible and
        /// decimal otherwise, including when no unit is set.
        /// </summary>
        private void BtQuantity_Clicked(object sender, EventArgs e)
        {
            bool tamsayi = false;
            if (pd.Unit != null)
            {
                if (!pd.Unit.IsDivisible)
                {
                    tamsayi = true;
                }
            }

            // The keypad is created once and reused, so the dismiss handler is attached only at
            // creation. ChangeType runs on every click because the unit may have changed since.
            if (keypadq == null)
            {
                if (!tamsayi)
                    keypadq = new ppKeypad(enumKeypadType.Quantity);
                else
                    keypadq = new ppKeypad(enumKeypadType.Int);

                keypadq.OnDismiss += Keypadq_OnDismiss;
            }

            keypadq.isClosing = false;

            if (tamsayi)
                keypadq.ChangeType(enumKeypadType.Int);
            else
                keypadq.ChangeType(enumKeypadType.Quantity);

            // Any open popup is popped before the keypad is pushed. Exceptions thrown by starting
            // either call are swallowed.
            try { PopupNavigation.Instance.PopAllAsync(true); } catch { }
            try { PopupNavigation.Instance.PushAsync(keypadq, true); } catch { }
        }

        /// <summary>
        /// Opens the free-quantity keypad. On IsGALDAVIKTalep slips it first requires a non-zero
        /// ordered quantity and otherwise warns through the parent page.
        /// </summary>
        private void BtQuantityFree_Clicked(object sender, EventArgs e)
        {
            var currentSlip = (NSProductSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];

            if (pd.Quantity == 0 && currentSlip.IsGALDAVIKTalep)
            {
                pageSlipItems.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Sipariş miktarı olmadan talep girilemez!" });
                return;
            }

            // Reused like the quantity keypad, always in decimal mode.
            if (keypadqfree == null)
            {
                keypadqfree = new ppKeypad(enumKeypadType.Quantity);
                keypadqfree.OnDismiss += Keypadqfree_OnDismiss;
            }

            keypadqfree.isClosing = false;

            keypadqfree.ChangeType(enumKeypadType.Quantity);

            try { PopupNavigation.Instance.PopAllAsync(true); } catch { }
            try { PopupNavigation.Instance.PushAsync(keypadqfree, true); } catch { }
        }

        /// <summary>
        /// Validates the keyed quantity in stages, and any failing stage returns without storing
        /// it: the request rule for IsGALDAVIKTalep slips, the proposal remainder, then quantity
        /// quotas. Only then is the value stored and the item recalculated, along one path for
        /// items already in the slip and another for new items. Any exception hides the loading
        /// dialog and is shown as an alert.
        /// </summary>
        private async void Keypadq_OnDismiss(object sender, KeypadDismissEvent e)
        {
            try
            {
                var currentSlip = (NSProductSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];

                // On IsGALDAVIKTalep slips an existing request may not be smaller than the new
                // quantity. Example: with QuantityFree 5, keying 8 alerts, resets QuantityFree to
                // 0 and leaves the quantity unchanged; keying 4 continues.
                if (pd.QuantityFree > 0 && keypadq.value > pd.QuantityFree && currentSlip.IsGALDAVIKTalep)
                {
                    pd.QuantityFree = 0;
                    (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Alert, Data = "Talep miktarı sipariş miktarından büyük yada eşit olmalı!" });
                    return;
                }

                // When proposal items exist, the keyed amount converted by the unit's Denominator
                // and Numerator may not exceed what is still open on the matching proposal line.
                // Example: keyed 3 with Denominator 12 and Numerator 1 gives 36, which is rejected
                // if Quantity - Quantity2 is 30. The product is expected to be on the proposal.
                if (Xamarin.Forms.Application.Current.Properties["PROPOSAL_ITEMS"] != null)
                {
                    var propitem = (Xamarin.Forms.Application.Current.Properties["PROPOSAL_ITEMS"] as List<raProductTransaction>).Find(x=>x.Product==pd.Product);
                    if (keypadq.value * pd.Unit.Denominator / pd.Unit.Numerator > propitem.Quantity- propitem.Quantity2)
                    {
                        (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Alert, Data = "VERİLEBİLECEK MİKTAR AŞILDI!" });
                        return;
                    }
                }
                // Quota checks are skipped for the four return slip types.
                if (currentSlip.Type != enumSlipType.PurchaseReturnInvoice && currentSlip.Type != enumSlipType.PurchaseReturnWaybill && currentSlip.Type != enumSlipType.SalesReturnDispatch && currentSlip.Type != enumSlipType.SalesReturnInvoice)
                {
                    if (ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD") > 1)
                    {
                        // A PRDQTYMAXASFOLD_NC value of 0 enables the MDW bounds check. Any other
                        // value skips quota checks in this branch.
                        if (ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD_NC") == 0)
                        {
                            var qtyquata = AppVALVIVIO.odService.GetProductQtyQuataMDW(ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD"), pd.Code, pd.Unit.Name);
                            if (qtyquata != null)
                            {
                                // Out-of-range values can still pass after a confirmation: below
                                // Min when Add1 is 99, above Fold when Add2 is 99. Declining
                                // returns. Any other breach is a hard alert and return.
                                if (keypadq.value < qtyquata.Min || keypadq.value > qtyquata.Fold)
                                {
                                    if (keypadq.value < qtyquata.Min && qtyquata.Add1 == 99)
                                    {
                                        // The confirmation is shown on the page stored as
                                        // "CONTENTPAGE", not on the parent list page.
                                        var answer = await ((Xamarin.Forms.Application.Current.Properties["CONTENTPAGE"] as ContentPage).DisplayAlert("Uyarı", $"Sipariş adedi Min.Miktar kuralına uymuyor! ({qtyquata.Min}) Girdiğiniz sipariş adetini onaylıyor musunuz?", AppLocalization.BTN_YES, AppLocalization.BTN_NO));

                                        if (!answer)
                                            return;
                                    }
                                    else if (keypadq.value > qtyquata.Fold && qtyquata.Add2 == 99)
                                    {
                                        var answer = await ((Xamarin.Forms.Application.Current.Properties["CONTENTPAGE"] as ContentPage).DisplayAlert("Uyarı", $"Sipariş adedi Maks.Miktar kuralına uymuyor! ({qtyquata.Fold}) Girdiğiniz sipariş adetini onaylıyor musunuz?", AppLocalization.BTN_YES, AppLocalization.BTN_NO));

                                        if (!answer)
                                            return;
                                    }
                                    else
                                    {
                                        (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = $"Min. Max.Miktar kuralına uyulmadı! Min./Max. Miktar {qtyquata.Min}{qtyquata.Fold}" });
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Uses the same per-product quota rules as BtnUnit_SelectedIndexChanged,
                        // applied to the keyed value. Here a failure leaves the stored quantity
                        // unchanged instead of clearing it.
                        var qtyquata = AppVALVIVIO.odService.GetProductQtyQuata(pd.Product);
                        if (qtyquata.Min > 0)
                        {
                            NSProductUnit punit = null;

                            if (pd.eSalesUnit != null)
                                punit = pd.Units.Find((_u) =>
                                {
                                    return _u.OID == pd.eSalesUnit.Value;
                                });
                            else
                                punit = pd.Units.Find((_u) =>
                                {
                                    return _u.OID == pd.sSalesUnit;
                                });

                            // Same conversion into the sales unit as in
                            // BtnUnit_SelectedIndexChanged, fed by the keyed value. For example, 3
                            // keyed in a 12-per-sales-unit setup becomes 36.
                            double qty_1 = keypadq.value * pd.Unit.Denominator / pd.Unit.Numerator * punit.Numerator / punit.Denominator;
                            if (qty_1 < qtyquata.Min)
                            {
                                (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = string.Format(AppLocalization.ERR_MINQTYLIMIT, qtyquata.Min, punit.Name) });
                                return;
                            }

                            if (qtyquata.Fold > 0)
                            {
                                if (ParamHelper.GetBoolParameterValue("PRDQTYMAXASFOLD"))
                                {
                                    if (qty_1 > qtyquata.Fold)
                                    {
                                        (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = $"Max.Miktar kuralına uyulmadı! Min.Miktar. {qtyquata.Fold}{punit.Name}" });
                                        return;
                                    }
                                }
                                else
                                {
                                    if (qty_1 % qtyquata.Fold != 0)
                                    {
                                        (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = string.Format(AppLocalization.ERR_PRDFOLDLIMIT, qtyquata.Fold, punit.Name) });
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }

                // Items already in the slip are recalculated at slip level through
                // ApplyPriceAndVat and CalculateDiscounts. New items recalculate only themselves
                // through CalcItem.
                if (pd.IsInSlip)
                {
                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
                    pd.Quantity = keypadq.value;

                    // With "PNDSP" set, Quantity2 mirrors the quantity. For a line tied to a
                    // dispatch item found in that list, DispatchItemQuantityString shows keyed
                    // over dispatched amount, for example "5 / 8".
                    if(Xamarin.Forms.Application.Current.Properties["PNDSP"] != null)
                    {
                        pd.Quantity2 = pd.Quantity;
                        var pndsitem = (Xamarin.Forms.Application.Current.Properties["PNDSP"] as List<NSProductTransaction>).Find(x => x.Oid == pd.DispatchItem);
                        if (pndsitem!=null && !string.IsNullOrEmpty(pd.DispatchItem))
                        {
                            pd.DispatchItemQuantityString = pd.Quantity2 + " / " +pndsitem.Quantity ;
                        }
                    }
                    currentSlip.ApplyPriceAndVat(pd);

                    // The maturity picker stays disabled while discounts and maturities are
                    // recalculated. It is re-enabled after its bindings are reapplied.
                    btnMaturity.IsEnabled = false;

                    currentSlip.CalculateDiscounts();

                    // These self-assignments re-raise change notifications so the bound discount
                    // entries and the maturity picker refresh after CalculateDiscounts.
                    pd.Dis1 = pd.Dis1;
                    pd.Dis2 = pd.Dis2;
                    pd.Dis3 = pd.Dis3;
                    pd.Dis4 = pd.Dis4;
                    pd.Dis5 = pd.Dis5;
                    pd.Dis6 = pd.Dis6;
                    pd.MaturityGroup = pd.MaturityGroup;

                    btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
                    btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");
                    btnMaturity.IsEnabled = true;
                    UserDialogs.Instance.HideLoading();
                }
                else
                {
                    pd.Quantity = keypadq.value;

                    if (Xamarin.Forms.Application.Current.Properties["PNDSP"] != null)
                    {
                        pd.Quantity2 = pd.Quantity;
                        var pndsitem = (Xamarin.Forms.Application.Current.Properties["PNDSP"] as List<NSProductTransaction>).Find(x => x.Oid == pd.DispatchItem);
                        if (pndsitem != null && !string.IsNullOrEmpty(pd.DispatchItem))
                        {
                            pd.DispatchItemQuantityString = pd.Quantity2 + " / " + pndsitem.Quantity;
                        }
                    }

                    // The current maturity is remembered so it can be restored by MaturityDay on
                    // the list CalcItem may rebuild. If no entry has the same day, CalcItem's own
                    // choice stands.
                    MaturityGroupItem _oldMatItem = pd.MaturityGroup;

                    btnMaturity.IsEnabled = false;

                    currentSlip.ApplyPriceAndVat(pd);

                    // Recalculates price, item discounts and maturity for a line not yet in the
                    // slip.
                    await CalcItem(pd);

                    if (_oldMatItem!=null)
                    {
                        for (int i = 0; i < pd.MaturityList.Count; i++)
                        {
                            if (pd.MaturityList[i].MaturityDay == _oldMatItem.MaturityDay)
                            {
                                pd.MaturityGroup = pd.MaturityList[i];
                                break;
                            }
                        }

                    }

                    pd.Dis1 = pd.Dis1;
                    pd.Dis2 = pd.Dis2;
                    pd.Dis3 = pd.Dis3;
                    pd.Dis4 = pd.Dis4;
                    pd.Dis5 = pd.Dis5;
                    pd.Dis6 = pd.Dis6;
                    pd.MaturityGroup = pd.MaturityGroup;
                    btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
                    btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");
                    btnMaturity.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Alert, Data = ex.Message });
            }
        }

        /// <summary>
        /// Recalculates a line that is not yet in the slip. It reloads the price unless it was set
        /// by hand, applies item-level discounts, sorts maturities by day and keeps the previous
        /// choice by day. It picks a default maturity when none is selected or the line is empty.
        /// Called by SetBindingContext and Keypadq_OnDismiss.
        /// </summary>
        private async Task CalcItem(NSProductTransaction productTransaction)
        {
            // Yields before doing any work. With ConfigureAwait(false), the rest of the method is
            // not bound to resume on the captured UI context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            var selectedMat = productTransaction.MaturityGroup;

            var slip = (Xamarin.Forms.Application.Current.Properties["SLIP"] as NSProductSlip);
            // Same reload rules as in BtnUnit_SelectedIndexChanged: a hand-set price is kept,
            // otherwise price and VAT come from ConditionHelper and the missing one of UnitPrice
            // and VATPrice is derived.
            if (!productTransaction.IsPriceModified)
            {
                var productPrice = Core.Helpers.ConditionHelper.GetProductPrice(productTransaction, slip);
                productTransaction.VAT = productPrice.VAT;
                productTransaction.IsVATIncluded = productPrice.IsVATInc;
                if (productTransaction.IsVATIncluded)
                {
                    productTransaction.VATPrice = productPrice.Price;
                    productTransaction.UnitPrice = Convert.ToDouble(productTransaction.VATPrice) / ((productTransaction.VAT + 100) / 100);
                }
                else
                {
                    productTransaction.UnitPrice = productPrice.Price;
                    productTransaction.VATPrice = Convert.ToDouble(productTransaction.UnitPrice) * ((productTransaction.VAT + 100) / 100);
                }

                if (productPrice.Discountless)
                {
                    foreach (var item in productTransaction.DiscountLines)
                    {
                        item.Rate = 0;
                        item.GivenLimit = null;
                        item.Discount = null;
                        item.Given = null;
                        item.IsModified = true;
                    }
                }
            }

            // Item-level discount calculation only. Slip-wide discount calculation is left to
            // CalcInSlipItem and Keypadq_OnDismiss.
            productTransaction.CalcItemDiscount();
            // The ascending sort matters for the default selection below, which takes the first
            // qualifying day.
            productTransaction.MaturityList = productTransaction.MaturityList.OrderBy(o => o.MaturityDay).ToList();

            if (selectedMat != null)
            {
                for (int i = 0; i < productTransaction.MaturityList.Count; i++)
                {
                    if (productTransaction.MaturityList[i].MaturityDay == selectedMat.MaturityDay)
                    {
                        productTransaction.MaturityGroup = productTransaction.MaturityList[i];
                        break;
                    }
                }
            }
            // ficısboş is true for a line outside the slip whose quantity is 0. Such a line always
            // gets the default maturity, overriding the choice restored just above.
            var ficısboş = false;
            if (!productTransaction.IsInSlip && productTransaction.Quantity==0)
            {
                ficısboş = true;
            }

            // The default is the first MaturityDay, in ascending order, that is above 0 and at
            // least the slip's DueDay, or the last (largest) entry if none qualifies; DueDay is
            // set to match. Example with days 0, 30, 60: slip DueDay 45 gives 60, DueDay 90 falls
            // back to 60, and DueDay 0 gives 30 because 0 is not above the starting value of 0.
            if ((productTransaction.MaturityGroup == null || ficısboş) && productTransaction.MaturityList.Count>  0)
            {
                int maxDueDay = 0;
                int selInd = -1;
                for (int i = 0; i < productTransaction.MaturityList.Count; i++)
                {
                    var iday = productTransaction.MaturityList[i].MaturityDay;

                    if (iday > maxDueDay && iday >= slip.DueDay)
                    {
                        selInd = i;
                        maxDueDay = iday;
                        break;
                    }
                }

                if (selInd != -1)
                {
                    productTransaction.MaturityGroup = productTransaction.MaturityList[selInd];
                    productTransaction.DueDay = productTransaction.MaturityGroup.MaturityDay;
                }
                else
                {
                    productTransaction.MaturityGroup = productTransaction.MaturityList[productTransaction.MaturityList.Count-1];
                    productTransaction.DueDay = productTransaction.MaturityGroup.MaturityDay;
                }
            }
        }

        /// <summary>
        /// The in-slip counterpart of CalcItem. It recalculates discounts across the whole slip,
        /// re-sorts maturities and keeps the previous choice by MaturityDay. It neither reloads the
        /// price nor picks a default maturity.
        /// </summary>
        async Task CalcInSlipItem(NSProductTransaction productTransaction, NSProductSlip slip)
        {
            // Yields first. The rest, including slip.CalculateDiscounts, is not bound to resume on
            // the UI context.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            var selectedMat = productTransaction.MaturityGroup;

            slip.CalculateDiscounts();

            productTransaction.MaturityList = productTransaction.MaturityList.OrderBy(o => o.MaturityDay).ToList();

            if (selectedMat != null)
            {
                for (int i = 0; i < productTransaction.MaturityList.Count; i++)
                {
                    if (productTransaction.MaturityList[i].MaturityDay == selectedMat.MaturityDay)
                    {
                        productTransaction.MaturityGroup = productTransaction.MaturityList[i];
                        break;
                    }
                }
            }
        }



        /// <summary>
        /// Entry point for showing an item. Calls that arrive while a previous one is still running
        /// are dropped, not queued. It shows the overlay, recalculates, re-evaluates per-item
        /// enablement and limit captions, sets BindingContext and fills custom labels. The overlay
        /// and busy flag are cleared at the end even after a reported exception.
        /// </summary>
        public async void SetBindingContext(NSProductTransaction productTransaction)
        {
            if (_isbusy)
                return;

            _isbusy = true;

            var slip = (Xamarin.Forms.Application.Current.Properties["SLIP"] as NSProductSlip);

            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {

                // pd is set before any await, so from here on the keypad and picker handlers act
                // on this item. IsInEditMode is set on the item and is not reset in this panel.
                pd = productTransaction;
                pd.IsInEditMode = true;

                if (!pd.IsInSlip)
                {
                    await CalcItem(pd);
                }
                else if (pd.IsInSlip)
                {
                    await CalcInSlipItem(pd, slip);
                    // When P0899 is on, in-slip items hide the free-quantity row when they are
                    // already free and show it otherwise.
                    if(ParamHelper.GetBoolParameterValue("P0899"))
                        lyFreeRow.IsVisible = !pd.IsFree;
                }

                // The maturity picker shows only when there is a list. The due day can be typed
                // only when there is none.
                btnMaturity.IsVisible = pd.MaturityList.Count() > 0;

                edtDueDay.IsEnabled = pd.MaturityList.Count == 0;

                // Unit access is re-read per item. Optional-campaign items cannot change unit.
                btnUnit.IsEnabled = Convert.ToBoolean(Xamarin.Forms.Application.Current.Properties["UNTACCS"]);

                if (pd.OptionalCampaign != null)
                {
                    btnUnit.IsEnabled = false;
                }

                var discounts = (List<npDiscountType>)Xamarin.Forms.Application.Current.Properties["IDFS"];

                // Resets each visible discount caption to its plain code, grey and not bold,
                // before the limit pass below appends hints. Without this reset, hints would pile
                // up across items because the text is appended with +=.
                for (int i = 0; i < discounts.Count; i++)
                {
                    if (discountLabels[i] != null)
                    {
                        discountLabels[i].TextColor = Core.Helpers.Colors.MediumGrey;
                        discountLabels[i].FontAttributes = FontAttributes.None;
                        discountLabels[i].Text = discounts[i].Code;
                    }
                }

                // The price caption gets the same reset for the same reason.
                lblprice.TextColor = Core.Helpers.Colors.MediumGrey;
                lblprice.FontAttributes = FontAttributes.None;
                lblprice.Text = AppLocalization.LBL_PRICE;

                // For each PriceLimit line with a GivenLimit, appends a Min/Max hint to the price
                // caption and colors it light red when UnitPrice lies outside Limit1..Limit2.
                // Limits print with up to three decimals, so 12.5 shows as "12.5" and 3 as "3".
                // Several such lines append several hints.
                for (int i = 0; i < pd.DiscountLines.Count; i++)
                {
                    if (pd.DiscountLines[i].GivenLimit != null && pd.DiscountLines[i].GivenType == enumGivenType.PriceLimit)
                    {
                        if (pd.UnitPrice < pd.DiscountLines[i].Limit1 || pd.UnitPrice > pd.DiscountLines[i].Limit2)
                            lblprice.TextColor = Xamarin.Forms.Color.FromHex("#EF9A9A");

                        lblprice.FontAttributes = FontAttributes.Bold;

                        lblprice.Text += $"(Min:{String.Format("{0:0.###}", pd.DiscountLines[i].Limit1)} Max:{String.Format("{0:0.###}", pd.DiscountLines[i].Limit2) })";
                    }
                }

                // Does the same for DiscountLimit lines on the matching discount caption,
                // comparing the line's Rate. Lines whose row is hidden have a null label and get
                // no hint.
                for (int i = 0; i < pd.DiscountLines.Count; i++)
                {
                    if (discountLabels[i] != null)
                    {
                        if (pd.DiscountLines[i].GivenLimit != null && pd.DiscountLines[i].GivenType == enumGivenType.DiscountLimit)
                        {
                            if (pd.DiscountLines[i].Rate < pd.DiscountLines[i].Limit1 || pd.DiscountLines[i].Rate > pd.DiscountLines[i].Limit2)
                                discountLabels[i].TextColor = Xamarin.Forms.Color.FromHex("#EF9A9A");

                            discountLabels[i].FontAttributes = FontAttributes.Bold;

                            discountLabels[i].Text += $"(Min:{String.Format("{0:0.###}", pd.DiscountLines[i].Limit1)} Max:{String.Format("{0:0.###}", pd.DiscountLines[i].Limit2) })";
                        }
                    }
                }
                // Free items keep only discounts already at 100 and zero every other one among
                // Dis1..Dis9. Example: Dis1 100 and Dis2 5 become Dis1 100 and Dis2 0.
                if (pd.IsFree)
                {
                    if (pd.Dis1 != 100)
                        pd.Dis1 = 0;

                    if (pd.Dis2 != 100)
                        pd.Dis2 = 0;

                    if (pd.Dis3 != 100)
                        pd.Dis3 = 0;

                    if (pd.Dis4 != 100)
                        pd.Dis4 = 0;

                    if (pd.Dis5 != 100)
                        pd.Dis5 = 0;

                    if (pd.Dis6 != 100)
                        pd.Dis6 = 0;

                    if (pd.Dis7 != 100)
                        pd.Dis7 = 0;

                    if (pd.Dis8 != 100)
                        pd.Dis8 = 0;

                    if (pd.Dis9 != 100)
                        pd.Dis9 = 0;
                }

                pd.Dis1 = pd.Dis1; //to fire OnProperty
                pd.Dis2 = pd.Dis2;
                pd.Dis3 = pd.Dis3;
                pd.Dis4 = pd.Dis4;
                pd.Dis5 = pd.Dis5;
                pd.Dis6 = pd.Dis6;
                pd.Dis7 = pd.Dis7;
                pd.Dis8 = pd.Dis8;
                pd.Dis9 = pd.Dis9;

                pd.UnitPrice = pd.UnitPrice; // must be after set DisX.

                // Snapshot that is written back at the end of this block, after the slip totals
                // have been recalculated.
                var currentUnitPrice = pd.UnitPrice;

                pd.MaturityGroup = pd.MaturityGroup;

                try
                {
                    // On return slips, an item without a reason gets the reason whose Code equals
                    // P0340, if that parameter is set and such a reason exists. Errors here are
                    // swallowed so they cannot stop the rest of the setup.
                    if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
                    {
                        if (pd.Reason == null)
                        {
                            string prm_def = Core.Helpers.ParamHelper.GetStringParameterValue("P0340");
                            if(!string.IsNullOrEmpty(prm_def))
                                pd.Reason = rlist.Find((x) => { return x.Code == prm_def; });
                        }
                    }
                }
                catch
                {

                }
               
                // Assigned after the recalculation, so bound controls read the updated values when
                // the bindings re-evaluate.
                this.BindingContext = pd;

                if (pd.IsInSlip) // this is to keep VATPrice and other from change.
                    slip.CalculateSlipTotals();

                pd.UnitPrice = currentUnitPrice; // must be after CalcSlipTotals!

                // Reapplied after BindingContext is set so the picker follows the current
                // MaturityList and MaturityGroup.
                btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
                btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");

                // index counts every returned row, including rows with empty text, so row n always
                // maps to customLabels[n]. Rows beyond the labels created in the constructor are
                // ignored, and labels for empty rows keep their previous text.
                var index = 0;

                // Fills the custom labels from MDW template rows whose Numeric1 is this product.
                // Each #Item...# placeholder is replaced by the item's value. Totals use
                // "#,##0.00#", so 1234.5 becomes "1,234.50" and 1234.5678 becomes "1,234.568",
                // with culture-dependent separators.
                using (var d = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Text1 from MDW where ViewOID = -2 and Numeric1={0}", pd.Product)))
                {
                    while (d.Read())
                    {
                        var custview = d.GetValueString(0);
                        if (!string.IsNullOrEmpty(custview))
                        {
                            custview = custview.Replace("#Item.FormattedOrjSalesPrice#", pd.FormattedOrjSalesPrice);
                            custview = custview.Replace("#Item.FormattedSalesPrice#", pd.FormattedSalesPrice);
                            custview = custview.Replace("#Item.FormattedPrice#", pd.FormattedPrice);
                            custview = custview.Replace("#Item.FormattedBalance#", pd.FormattedBalance);
                            custview = custview.Replace("#Item.FormattedQuantity#", pd.FormattedQuantity);
                            custview = custview.Replace("#Item.GrossTotal#", string.Format("{0:#,##0.00#}", pd.GrossTotal));
                            custview = custview.Replace("#Item.NetTotal#", String.Format("{0:#,##0.00#}", pd.NetTotal));
                            custview = custview.Replace("#Item.VATTotal#", String.Format("{0:#,##0.00#}", pd.VATTotal));
                            custview = custview.Replace("#Item.DiscountTotal#", String.Format("{0:#,##0.00#}", pd.DiscountTotal));
                            custview = custview.Replace("#Item.GrandTotal#", String.Format("{0:#,##0.00#}", pd.GrandTotal));

                            if (custview.Contains("{") && custview.Contains("}"))
                            {
                                var examstring = custview.Substring(custview.IndexOf("{") + 1, custview.IndexOf("}") - 1 - custview.IndexOf("{"));
                            }
                            if (index < customLabels.Count)
                                customLabels[index].Text = custview;
                        }

                        index++;
                    }
                }

                // With P1112 on, the alternative-price picker is refilled per item with the list
                // price and up to three optional prices, each only if above 0. Equal values are
                // not merged.
                if (ParamHelper.GetBoolParameterValue("P1112"))
                {
                    btnPrice.Items.Clear();
                    var productPrice = Core.Helpers.ConditionHelper.GetProductPrice(pd, slip);
                    if (productPrice.Price > 0)
                        btnPrice.Items.Add(productPrice.Price.ToString());
                    if (productPrice.OptPrice1 > 0)
                        btnPrice.Items.Add(productPrice.OptPrice1.ToString());
                    if (productPrice.OptPrice2 > 0)
                        btnPrice.Items.Add(productPrice.OptPrice2.ToString());
                    if (productPrice.OptPrice3 > 0)
                        btnPrice.Items.Add(productPrice.OptPrice3.ToString());
                }

                // Price editing is re-evaluated per item. It starts from the slip-type parameter
                // and is then turned off for products whose Company has no value, unless P0402 is
                // set.
                btPrice.IsEnabled = ParamHelper.GetBoolParameterValue(slip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPEDITPRICE : ParamHelper.PRM_INVWYBILLEDITPRICE);
                edPrice.IsEnabled = btPrice.IsEnabled;

                if (!AppVALVIVIO.odService.GetProduct(pd.Product).Company.HasValue && !ParamHelper.GetBoolParameterValue("P0402"))
                {
                    btPrice.IsEnabled = false;
                    edPrice.IsEnabled = false;
                }

                // Slips with proposal items lock price and unit entirely.
                if (slip.ProposalItems != null)
                {
                    btPrice.IsEnabled = false;
                    edPrice.IsEnabled = false;
                    btnUnit.IsEnabled=false;
                }

                // The MDW bound hint is hidden by default and shown only when a quota row exists
                // for this product code and unit name. The lookup reads pd.Unit.Name, so a unit is
                // expected when the parameter is above 1. Example: Min 2 and Fold 10 display the
                // two values as "2 / 10".
                lbmdwtext.IsVisible = false;
                if(ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD")>1)
                {
                    var qtyquata = AppVALVIVIO.odService.GetProductQtyQuataMDW(ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD"), pd.Code, pd.Unit.Name);
                    if (qtyquata != null)
                    {
                        lbmdwtext.IsVisible = true;
                        lbmdwtext.Text = "Miktar Alt/Üst Sınır:" + qtyquata.Min.ToString() + " / " + qtyquata.Fold;
                    }
                }
            }
            catch (Exception ex)
            {
                (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Alert, Data = ex.Message });
            }

            // Reached after success and after a reported exception, so the overlay and busy flag
            // are cleared in both cases.
            stackind.IsVisible = false;
            indicator.IsRunning = false;
            _isbusy = false;
        }

        /// <summary>
        /// Exposes the flag SetBindingContext uses to drop overlapping calls. Setting it to true
        /// from outside makes SetBindingContext ignore calls until it is cleared.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isbusy;
            }
            set
            {
                _isbusy = value;
            }
        }

        /// <summary>
        /// Opens a price keypad. On dismiss, the keyed price is applied either directly or as a
        /// discount rate in a chosen discount slot that yields that price; parameter P0360, held in
        /// pdisyeri, decides which. The keypad and its dismiss handler are created once, so one
        /// handler serves all later clicks and reads pd and BindingContext at dismiss time.
        /// </summary>
        private async void BtPrice_Clicked(object sender, EventArgs e)
        {
            var isNewKeypad = keypadp == null;
            if (keypadp == null)
                keypadp = new ppKeypad(enumKeypadType.Price);

            keypadp.isClosing = false;

            // Re-sets the type each time because the same keypad object is reused.
            keypadp.ChangeType(enumKeypadType.Price);

            if (isNewKeypad)
            keypadp.OnDismiss += (s, ev) =>
            {
                keypadp.OnDismiss -= (sx, ex) =>
                 {
                 };

                // The slip is read at dismiss time, so its current VAT mode and header fields are
                // used.
                var itm = (Xamarin.Forms.Application.Current.Properties["SLIP"] as NSProductSlip);

                NSProductTransaction productTransaction = this.BindingContext as NSProductTransaction;

                // canset turns false as soon as any PriceLimit line with a GivenLimit exists. The
                // keyed value must then lie within every such line's Limit1..Limit2, and the
                // FYLIMITMIN minimum check below is skipped.
                var canset = true;
                for (int i = 0; i < pd.DiscountLines.Count; i++)
                {
                    if (pd.DiscountLines[i].GivenLimit != null && pd.DiscountLines[i].GivenType == enumGivenType.PriceLimit)
                    {
                        canset = false;
                        if (keypadp.value < pd.DiscountLines[i].Limit1 || keypadp.value > pd.DiscountLines[i].Limit2)
                        {
                            pageSlipItems.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_PRICELIMIT });
                            return;
                        }
                    }
                }


                // With FYLIMITMIN on, the price may not fall below the UnitPrice that
                // ApplyPriceAndVat gives a one-unit line in the same unit. That line sits on a
                // simulation slip that copies this slip's account, special codes, project, VAT
                // mode, due day and proposal items. The simulated line is never added to the real
                // slip.
                if (canset && ParamHelper.GetBoolParameterValue("FYLIMITMIN"))
                {
                    NSProductSlip simulationslip = new NSProductSlip(itm.Type);
                    simulationslip.CurrAcc = itm.CurrAcc;
                    simulationslip.DispatchCurrAcc = itm.DispatchCurrAcc;
                    simulationslip.SpecCode1 = itm.SpecCode1;
                    simulationslip.SpecCode2 = itm.SpecCode2;
                    simulationslip.ProjectCode = itm.ProjectCode;
                    simulationslip.IsVATIncluded = itm.IsVATIncluded;
                    simulationslip.DueDay = itm.DueDay;
                    simulationslip.ProposalItems = itm.ProposalItems;

                    var product = AppVALVIVIO.odService.AddProductTransaction(productTransaction.Product);

                    product.Unit = product.Units.Find((x) =>
                        {
                            return x.OID == productTransaction.Unit.OID;
                        });
                    product.Quantity = 1;

                    simulationslip.ApplyPriceAndVat(product);

                    if (keypadp.value < product.UnitPrice)
                    {
                        pageSlipItems.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_PRICELIMIT });
                        return;
                    }
                }

                // pdisyeri defaults to "00" when the parameter is empty. "00" sets the price
                // directly, and "01" to "08" turn it into a discount in slot Dis1 to Dis8.
                var pdisyeri = ParamHelper.GetStringParameterValue("P0360");
                if (string.IsNullOrEmpty(pdisyeri))
                    pdisyeri = "00";

                if (pdisyeri == "00")
                {
                    if (itm.IsVATIncluded)
                    {
                        productTransaction.VATPrice = keypadp.value;
                    }
                    else
                    {
                        productTransaction.UnitPrice = keypadp.value;
                    }

                    // A keyed 0 clears IsPriceModified, so the next recalculation restores the
                    // list price instead of keeping 0.
                    if (keypadp.value == 0)
                        productTransaction.IsPriceModified = false;
                    else
                        productTransaction.IsPriceModified = true;

                    return;
                }
                else if (pdisyeri != "00")
                {
                    // Builds the baseline: a one-unit simulation line priced and discounted as the
                    // slip would, with the target slot then zeroed. netTotal is therefore the
                    // line's net amount without that slot's own discount.
                    NSProductSlip simulationslip = new NSProductSlip(itm.Type);
                    simulationslip.CurrAcc = itm.CurrAcc;
                    simulationslip.DispatchCurrAcc = itm.DispatchCurrAcc;
                    simulationslip.SpecCode1 = itm.SpecCode1;
                    simulationslip.SpecCode2 = itm.SpecCode2;
                    simulationslip.ProjectCode = itm.ProjectCode;
                    simulationslip.IsVATIncluded = itm.IsVATIncluded;
                    simulationslip.DueDay = itm.DueDay;
                    simulationslip.ProposalItems = itm.ProposalItems;

                    var product = AppVALVIVIO.odService.AddProductTransaction(productTransaction.Product);


                    product.Unit = product.Units.Find((x) =>
                    {
                        return x.OID == productTransaction.Unit.OID;
                    });
                    product.Quantity = 1;

                    simulationslip.ApplyPriceAndVat(product);
                    simulationslip.Items.Add(product);
                    simulationslip.CalculateDiscounts();

                    if (pdisyeri == "01")
                    {
                        product.Dis1 = 0;
                    }
                    else if (pdisyeri == "02")
                    {
                        product.Dis2 = 0;
                    }
                    else if (pdisyeri == "03")
                    {
                        product.Dis3 = 0;
                    }
                    else if (pdisyeri == "04")
                    {
                        product.Dis4 = 0;
                    }
                    else if (pdisyeri == "05")
                    {
                        product.Dis5 = 0;
                        // For slot "05" the discount line itself is also reset, not only Dis5.
                        product.DiscountLines[4].Rate = 0;
                        product.DiscountLines[4].Discount = null;
                        product.DiscountLines[4].Given = null;
                        product.DiscountLines[4].IsModified = true;
                    }
                    else if (pdisyeri == "06")
                    {
                        product.Dis6 = 0;
                    }
                    else if (pdisyeri == "07")
                    {
                        product.Dis7 = 0;
                    }
                    else if (pdisyeri == "08")
                    {
                        product.Dis8 = 0;
                    }

                    simulationslip.CalculateSlipTotals();
                    var netTotal = product.NetTotal;

                    double discountRate = 0;
                    double dp = 0;

                    // With P0362 the keyed value is taken as the target net total, and the rate is
                    // its shortfall against the baseline. Example: netTotal 200 and keyed 150 give
                    // (200 - 150) / 200 * 100 = 25.
                    if (ParamHelper.GetBoolParameterValue("P0362"))
                    {
                        discountRate = (netTotal - keypadp.value) / netTotal * 100;
                    }
                    else
                    {
                        // Otherwise the keyed value becomes the simulated line's price,
                        // VAT-inclusive when P0361 is on. Totals are recomputed, and the rate is
                        // the relative drop in net total. Example: a baseline of 200 and a new net
                        // of 170 give 15.
                        if (ParamHelper.GetBoolParameterValue("P0361"))
                        {
                            product.VATPrice = keypadp.value;
                            product.UnitPrice = product.VATPrice / ((product.VAT + 100) / 100);
                        }
                        else
                        {
                            product.UnitPrice = keypadp.value;
                            product.VATPrice = product.UnitPrice * ((product.VAT + 100) / 100);
                        }
                        simulationslip.CalculateSlipTotals();

                        var netTotal1 = product.NetTotal;
                        discountRate = (netTotal - netTotal1) / netTotal * 100;
                    }

                    dp = discountRate;
                    // A negative rate, meaning the keyed price is above the baseline, falls to the
                    // else branch, which sets the price directly as "00" does.
                    if (discountRate >= 0)
                    {
                        // With P0362, slots "01" to "03" are capped at their line's Limit2 and the
                        // excess spills into the next slot; other slots take the full rate.
                        // Without P0362 every slot takes the full rate. Each write also clears
                        // Discount and Given and sets IsModified on the line.
                        if (ParamHelper.GetBoolParameterValue("P0362"))
                        {
                            if (pdisyeri == "01")
                            {
                                // Example: a rate of 25 with Limit2 of 10 on the first line gives
                                // Dis1 10 and Dis2 15. The excess is a plain difference of rates.
                                if (discountRate > pd.DiscountLines[0].Limit2)
                                {
                                    dp = discountRate - (double)pd.DiscountLines[0].Limit2;

                                    productTransaction.Dis1 = (double)pd.DiscountLines[0].Limit2;
                                    productTransaction.DiscountLines[0].Rate = (double)pd.DiscountLines[0].Limit2;
                                    productTransaction.DiscountLines[0].Discount = null;
                                    productTransaction.DiscountLines[0].Given = null;
                                    productTransaction.DiscountLines[0].IsModified = true;

                                    productTransaction.Dis2 = dp;
                                    productTransaction.DiscountLines[1].Rate = dp;
                                    productTransaction.DiscountLines[1].Discount = null;
                                    productTransaction.DiscountLines[1].Given = null;
                                    productTransaction.DiscountLines[1].IsModified = true;
                                }
                                else
                                {
                                    productTransaction.Dis1 = discountRate;
                                    productTransaction.DiscountLines[0].Rate = discountRate;
                                    productTransaction.DiscountLines[0].Discount = null;
                                    productTransaction.DiscountLines[0].Given = null;
                                    productTransaction.DiscountLines[0].IsModified = true;
                                }
                            }
                            else if (pdisyeri == "02")
                            {
                                if (discountRate > pd.DiscountLines[1].Limit2)
                                {
                                    dp = discountRate - (double)pd.DiscountLines[1].Limit2;

                                    productTransaction.Dis2 = (double)pd.DiscountLines[1].Limit2;
                                    productTransaction.DiscountLines[1].Rate = (double)pd.DiscountLines[1].Limit2;
                                    productTransaction.DiscountLines[1].Discount = null;
                                    productTransaction.DiscountLines[1].Given = null;
                                    productTransaction.DiscountLines[1].IsModified = true;

                                    productTransaction.Dis3 = dp;
                                    productTransaction.DiscountLines[2].Rate = dp;
                                    productTransaction.DiscountLines[2].Discount = null;
                                    productTransaction.DiscountLines[2].Given = null;
                                    productTransaction.DiscountLines[2].IsModified = true;
                                }
                                else
                                {
                                    productTransaction.Dis2 = discountRate;
                                    productTransaction.DiscountLines[1].Rate = discountRate;
                                    productTransaction.DiscountLines[1].Discount = null;
                                    productTransaction.DiscountLines[1].Given = null;
                                    productTransaction.DiscountLines[1].IsModified = true;
                                }
                            }
                            else if (pdisyeri == "03")
                            {
                                // Slot "03" spills differently. The real item joins the cleared
                                // simulation slip, Dis4 is zeroed and Dis3 is set to the full rate
                                // to read DiscountLines[2].Total. Dis3 is then capped at Limit2
                                // and totals recomputed, and Dis4 gets the lost discount amount as
                                // a percentage of the item's resulting NetTotal.
                                if (discountRate > pd.DiscountLines[2].Limit2)
                                {
                                    simulationslip.Items.Clear();
                                    simulationslip.Items.Add(productTransaction);

                                    // A quantity of 0 is raised to 1 so the totals and the
                                    // percentage below are computed on a non-empty line.
                                    if (productTransaction.Quantity == 0)
                                        productTransaction.Quantity = 1;
                                    productTransaction.Dis4 = 0;
                                    productTransaction.DiscountLines[3].Rate = 0;

                                    dp = discountRate - (double)pd.DiscountLines[2].Limit2;

                                    productTransaction.Dis3 = discountRate;
                                    productTransaction.DiscountLines[2].Rate = discountRate;

                                    simulationslip.CalculateSlipTotals();
                                    var netTotal2 = pd.DiscountLines[2].Total;

                                    productTransaction.Dis3 = (double)pd.DiscountLines[2].Limit2;
                                    productTransaction.DiscountLines[2].Rate = (double)pd.DiscountLines[2].Limit2;
                                    productTransaction.DiscountLines[2].Discount = null;
                                    productTransaction.DiscountLines[2].Given = null;
                                    productTransaction.DiscountLines[2].IsModified = true;

                                    simulationslip.CalculateSlipTotals();

                                    dp = (netTotal2 - pd.DiscountLines[2].Total) / productTransaction.NetTotal * 100;


                                    productTransaction.Dis4 = dp;
                                    productTransaction.DiscountLines[3].Rate = dp;
                                    productTransaction.DiscountLines[3].Discount = null;
                                    productTransaction.DiscountLines[3].Given = null;
                                    productTransaction.DiscountLines[3].IsModified = true;

                                }
                                else
                                {
                                    productTransaction.Dis3 = discountRate;
                                    productTransaction.DiscountLines[2].Rate = discountRate;
                                    productTransaction.DiscountLines[2].Discount = null;
                                    productTransaction.DiscountLines[2].Given = null;
                                    productTransaction.DiscountLines[2].IsModified = true;

                                    if ((pd.DiscountLines[2].Limit2 != null) || (pd.DiscountLines[2].Limit2 > 0))
                                    {
                                        productTransaction.Dis4 = 0;
                                        productTransaction.DiscountLines[3].Rate = 0;
                                    }
                                }
                            }
                            else if (pdisyeri == "04")
                            {
                                productTransaction.Dis4 = discountRate;
                                productTransaction.DiscountLines[3].Rate = discountRate;
                                productTransaction.DiscountLines[3].Discount = null;
                                productTransaction.DiscountLines[3].Given = null;
                                productTransaction.DiscountLines[3].IsModified = true;
                            }
                            else if (pdisyeri == "05")
                            {
                                productTransaction.Dis5 = discountRate;
                                productTransaction.DiscountLines[4].Rate = discountRate;
                                productTransaction.DiscountLines[4].Discount = null;
                                productTransaction.DiscountLines[4].Given = null;
                                productTransaction.DiscountLines[4].IsModified = true;
                            }
                            else if (pdisyeri == "06")
                            {
                                productTransaction.Dis6 = discountRate;
                                productTransaction.DiscountLines[5].Rate = discountRate;
                                productTransaction.DiscountLines[5].Discount = null;
                                productTransaction.DiscountLines[5].Given = null;
                                productTransaction.DiscountLines[5].IsModified = true;
                            }
                            else if (pdisyeri == "07")
                            {
                                productTransaction.Dis7 = discountRate;
                                productTransaction.DiscountLines[6].Rate = discountRate;
                                productTransaction.DiscountLines[6].Discount = null;
                                productTransaction.DiscountLines[6].Given = null;
                                productTransaction.DiscountLines[6].IsModified = true;
                            }
                            else if (pdisyeri == "08")
                            {
                                productTransaction.Dis8 = discountRate;
                                productTransaction.DiscountLines[7].Rate = discountRate;
                                productTransaction.DiscountLines[7].Discount = null;
                                productTransaction.DiscountLines[7].Given = null;
                                productTransaction.DiscountLines[7].IsModified = true;
                            }
                        }
                        else if (pdisyeri == "01")
                        {
                            productTransaction.Dis1 = discountRate;
                            productTransaction.DiscountLines[0].Rate = discountRate;
                            productTransaction.DiscountLines[0].Discount = null;
                            productTransaction.DiscountLines[0].Given = null;
                            productTransaction.DiscountLines[0].IsModified = true;
                        }
                        else if (pdisyeri == "02")
                        {
                            productTransaction.Dis2 = discountRate;
                            productTransaction.DiscountLines[1].Rate = discountRate;
                            productTransaction.DiscountLines[1].Discount = null;
                            productTransaction.DiscountLines[1].Given = null;
                            productTransaction.DiscountLines[1].IsModified = true;
                        }
                        else if (pdisyeri == "03")
                        {
                            productTransaction.Dis3 = discountRate;
                            productTransaction.DiscountLines[2].Rate = discountRate;
                            productTransaction.DiscountLines[2].Discount = null;
                            productTransaction.DiscountLines[2].Given = null;
                            productTransaction.DiscountLines[2].IsModified = true;
                        }
                        else if (pdisyeri == "04")
                        {
                            productTransaction.Dis4 = discountRate;
                            productTransaction.DiscountLines[3].Rate = discountRate;
                            productTransaction.DiscountLines[3].Discount = null;
                            productTransaction.DiscountLines[3].Given = null;
                            productTransaction.DiscountLines[3].IsModified = true;
                        }
                        else if (pdisyeri == "05")
                        {
                            productTransaction.Dis5 = discountRate;
                            productTransaction.DiscountLines[4].Rate = discountRate;
                            productTransaction.DiscountLines[4].Discount = null;
                            productTransaction.DiscountLines[4].Given = null;
                            productTransaction.DiscountLines[4].IsModified = true;
                        }
                        else if (pdisyeri == "06")
                        {
                            productTransaction.Dis6 = discountRate;
                            productTransaction.DiscountLines[5].Rate = discountRate;
                            productTransaction.DiscountLines[5].Discount = null;
                            productTransaction.DiscountLines[5].Given = null;
                            productTransaction.DiscountLines[5].IsModified = true;
                        }
                        else if (pdisyeri == "07")
                        {
                            productTransaction.Dis7 = discountRate;
                            productTransaction.DiscountLines[6].Rate = discountRate;
                            productTransaction.DiscountLines[6].Discount = null;
                            productTransaction.DiscountLines[6].Given = null;
                            productTransaction.DiscountLines[6].IsModified = true;
                        }
                        else if (pdisyeri == "08")
                        {
                            productTransaction.Dis8 = discountRate;
                            productTransaction.DiscountLines[7].Rate = discountRate;
                            productTransaction.DiscountLines[7].Discount = null;
                            productTransaction.DiscountLines[7].Given = null;
                            productTransaction.DiscountLines[7].IsModified = true;
                        }

                        // Recomputes the simulation slip after the rate is written. The return
                        // keeps the direct-price branch from running.
                        simulationslip.CalculateSlipTotals();

                        return;
                    }
                    else
                    {
                        // Fallback for a negative rate: the keyed value is written as the price,
                        // with the same VAT-mode and zero-resets-modified rules as the "00" path.
                        if (itm.IsVATIncluded)
                        {
                            productTransaction.VATPrice = keypadp.value;
                        }
                        else
                        {
                            productTransaction.UnitPrice = keypadp.value;
                        }

                        if (keypadp.value == 0)
                            productTransaction.IsPriceModified = false;
                        else
                            productTransaction.IsPriceModified = true;
                    }
                }
            };

            // The popup stack is cleared and the keypad pushed, and failures are swallowed.
            try { await PopupNavigation.Instance.PopAllAsync(true); } catch { }
            try { await PopupNavigation.Instance.PushAsync(keypadp, true); } catch { }
        }

        /// <summary>
        /// Stores the keyed free quantity. On IsGALDAVIKTalep slips, a non-zero value smaller than
        /// the ordered quantity is rejected and QuantityFree is reset to 0. Example: with Quantity
        /// 10, keying 6 is rejected, while keying 10 or 0 is stored.
        /// </summary>
        private void Keypadqfree_OnDismiss(object sender, KeypadDismissEvent e)
        {
            var currentSlip = (NSProductSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];

            if (keypadqfree.value > 0 && pd.Quantity > keypadqfree.value && currentSlip.IsGALDAVIKTalep)
            {
                pd.QuantityFree = 0;
                
                (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Alert, Data = "Talep miktarı sipariş miktarından büyük yada eşit olmalı!" });
                return;
            }
            
            pd.QuantityFree = keypadqfree.value;
        }

        /// <summary>
        /// Opens a new rate keypad for the discount row whose button was tapped. A fresh keypad and
        /// handler per click means the closure always refers to the index of that tap.
        /// </summary>
        private async void Btnt_Clicked(object sender, EventArgs e)
        {
            Button b = sender as Button;
            ppKeypad keypadd = new ppKeypad(enumKeypadType.Rate);
            // CommandParameter was set to the zero-based discount index when the row was built.
            var _disi = Convert.ToInt32(b.CommandParameter);

            keypadd.isClosing = false;

            keypadd.ChangeType(enumKeypadType.Rate);

            keypadd.OnDismiss += (s, ev) =>
            {
                keypadd.OnDismiss -= (ss, evs) =>
                {
                };

                // Only DiscountLimit lines with a GivenLimit constrain the value, to
                // Limit1..Limit2. Other lines accept any keyed rate.
                if (pd.DiscountLines[_disi].GivenLimit != null && pd.DiscountLines[_disi].GivenType == enumGivenType.DiscountLimit)
                {
                    if (keypadd.value < pd.DiscountLines[_disi].Limit1 || keypadd.value > pd.DiscountLines[_disi].Limit2)
                    {
                        pageSlipItems.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_DISLIMITPROBLEM });
                        return;
                    }
                }

                // Index 0 maps to Dis1, up to index 9, which maps to Dis10. The row's discount
                // line is then marked modified.
                if (_disi == 0)
                    pd.Dis1 = keypadd.value;
                else if (_disi == 1)
                    pd.Dis2 = keypadd.value;
                else if (_disi == 2)
                    pd.Dis3 = keypadd.value;
                else if (_disi == 3)
                    pd.Dis4 = keypadd.value;
                else if (_disi == 4)
                    pd.Dis5 = keypadd.value;
                else if (_disi == 5)
                    pd.Dis6 = keypadd.value;
                else if (_disi == 6)
                    pd.Dis7 = keypadd.value;
                else if (_disi == 7)
                    pd.Dis8 = keypadd.value;
                else if(_disi == 8)
                    pd.Dis9 = keypadd.value;
                else if (_disi == 9)
                    pd.Dis10 = keypadd.value;

                pd.DiscountLines[_disi].IsModified = true;

                keypadd = null;
            };

            try { await PopupNavigation.Instance.PopAllAsync(true); } catch { }
            try { await PopupNavigation.Instance.PushAsync(keypadd, true); } catch { }
        }

        /// <summary>
        /// The parent list page passed to the constructor, used for alerts, notifications and
        /// refreshing after a removal.
        /// </summary>
        pgSlipItems pageSlipItems;
        /// <summary>
        /// Keypads reused across clicks for quantity, free quantity and price; each gets its
        /// dismiss handler once, at creation. The discount keypad is created per click instead.
        /// </summary>
        ppKeypad keypadq;
        ppKeypad keypadqfree;
        ppKeypad keypadp;
        /// <summary>
        /// Public so the host can toggle the busy overlay; SetBindingContext also shows and hides
        /// it around its work.
        /// </summary>
        public StackLayout stackind;
        public ActivityIndicator indicator;
        /// <summary>
        /// Return reasons loaded once in the constructor, used as the reason picker's items and for
        /// the P0340 default.
        /// </summary>
        List<NSReturnReason> rlist;
        /// <summary>
        /// Reentrancy flag for SetBindingContext, also exposed through IsBusy.
        /// </summary>
        private bool _isbusy;

        /// <summary>
        /// The item being edited, set by SetBindingContext. Handlers that read it assume it has
        /// been set before any button is tapped.
        /// </summary>
        NSProductTransaction pd;
        Button btQuantity;

        Button btQuantityfree;
        Button btPrice;
        Entry edPrice;
        Picker btnUnit;
        Picker btnPrice;
        Label lblprice;
        Image imgBarcode;
        Picker btnMaturity;
        Picker btnReason;

        Label lbmdwtext;
        Switch swFree;
        Entry edtDueDay;
        StackLayout lyFreeRow;

        /// <summary>
        /// Rebinds the price entry to VATPrice or UnitPrice after the slip's VAT-inclusion flag
        /// changes, and does nothing while the slip or entry is missing. The price picker and the
        /// keypad handlers read the flag at the moment of use and need no rebinding.
        /// </summary>
        public void ChangeVATFlag()
        {
            var currentSlip = (NSProductSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];

            if ((edPrice != null) && (currentSlip != null))
            {
                if (currentSlip.IsVATIncluded)
                {
                    edPrice.SetBinding(Entry.TextProperty, "VATPrice");
                }
                else
                    edPrice.SetBinding(Entry.TextProperty, "UnitPrice");
            }
        }
    }

}

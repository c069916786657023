/*
 * Builds the list row that shows one slip line, a product transaction, with its name, code,
 * prices, balance, pending-order badge, quantity button and unit picker, all bound to properties
 * of the row's binding context. Tapping the quantity opens a quantity keypad popup that all rows
 * share through AppVALVIVIO.Current.Properties under "ITKeypad". The current slip ("SLIP") and an
 * optional order-item list ("WMSOITMS") are read from the same property store. When the keypad
 * closes, the entered value becomes the line's quantity. The line is then either matched against
 * the order-item list, which copies its pricing and discounts and adds the line to the slip, or
 * repriced through the slip's ApplyPriceAndVat. A separate unit-change handler recomputes the net
 * and VAT prices unless the price is already marked as modified.
 */
using System;
using System.Collections.Generic;
using mobileNSCoreLib;
using Plugin.Media;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using teltaRia.Resx;
using SlideOverKit;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Paging;
using teltaRia.Pages.Popups;

namespace teltaRia.Pages
{
    public partial class pgWMSSlipItems : SlideOverKit.MenuContainerPage, INSPage
    {
        public partial class SlipItemTemplate : Xamarin.Forms.ViewCell
        {
            /// <summary>
            /// Kept as fields rather than locals so the quantity command and the bindings set later
            /// in the constructor refer to the same controls.
            /// </summary>
            Picker btnUnit;
            Button btQuantity;
            public SlipItemTemplate()
            {
                var slip = AppVALVIVIO.Current.Properties["SLIP"] as NSProductSlip;
                var lbProductName = new Label { Margin = new Thickness(10, 0, 10, 0), TextColor = Color.FromHex("#696969"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium), FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Start, HorizontalTextAlignment = TextAlignment.Start };
                var lbProductCode = new Label { Margin = new Thickness(10, 0, 10, 0), TextColor = Color.FromHex("#696969"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), VerticalTextAlignment = TextAlignment.Start, HorizontalTextAlignment = TextAlignment.Start };
                // A disabled entry used only as a backdrop: it shares the grid's single cell with
                // the quantity button, which is added after it and so is drawn on top.
                var lblnPrice = new Entry { WidthRequest = 70, IsEnabled = false };

                // The command passes the button itself to the click handler, whose work is driven
                // by the row's binding context rather than by the sender.
                btQuantity = new Button { WidthRequest = 65, Style = Core.Helpers.Styles.EntryKeypadButtonStyle, Command = new Command(() => { BtQuantity_Clicked(btQuantity); }) };
                // Enabling is tied to the row's CanEditQuantity, so quantity editing can be
                // blocked line by line.
                btQuantity.SetBinding(Button.IsEnabledProperty, "CanEditQuantity");
                var gdLayout = new Grid
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 0),
                    WidthRequest = 60,
                    Children ={
                        lblnPrice,
                        btQuantity
                    }
                };

                // The unit picker is created disabled, so the unit can be shown here but not
                // changed by the user in this cell.
                btnUnit = new Picker { Style = Core.Helpers.Styles.PickerStyle, Margin = new Thickness(0, 0, 0, 0) };
                btnUnit.IsEnabled = false;
                // The picker was disabled just above, so this branch always runs and gives the
                // picker its light-blue disabled background.
                if (!btnUnit.IsEnabled)
                {
                    btnUnit.BackgroundColor = Color.FromHex("#BBDEFB");
                }

                var lblAmount = new Label { Margin = new Thickness(20, 1, 1, 2), TextColor = Color.FromHex("#9797A0"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
                var lblBalance = new Label { Margin = new Thickness(20, 1, 1, 2), TextColor = Color.FromHex("#9797A0"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
                var lblLimit = new Label { MinimumWidthRequest = 30, VerticalTextAlignment = TextAlignment.Center, BackgroundColor = Color.FromHex("#EF6C00"), TextColor = Color.White, FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
                var lblGrandTotal = new Label { Margin = new Thickness(30, 1, 1, 2), TextColor = Color.FromHex("#9797A0"), FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
                var lblFree = new Label { Text = " " + AppLocalization.LBL_FREE + " ", VerticalTextAlignment = TextAlignment.Center, BackgroundColor = Color.FromHex("#EF6C00"), TextColor = Color.White, FontAttributes = FontAttributes.Bold, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
                var thickness = new Thickness(0, 0, 1, 0);
                StackLayout slItemPriceUnit;
                // Right-hand group shown as "quantity X unit", with the quantity grid on the left
                // of the multiplier sign and the picker on the right.
                var slUnitQuantity = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 6, 2, 6),
                    Children =
                    {
                        gdLayout,
                        new Label { Text = "X", VerticalTextAlignment = TextAlignment.Center },
                        btnUnit
                    }
                };
                // The boolean parameter P0695 picks one of two layouts for the price block. Both
                // layouts hold the same amount, balance, pending-order and grand-total labels; the
                // first one also puts a product image, bound to ImageUrl, to their left.
                if (ParamHelper.GetBoolParameterValue("P0695"))
                {
                    var imgProduct = new Image();
                    imgProduct.SetBinding(Image.SourceProperty, "ImageUrl");
                    var slImageNameCount = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = thickness,
                        Spacing = 2,
                        Children =
                        {
                            imgProduct,
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                Padding = thickness,
                                Spacing = 1,
                                Children =
                                {
                                    lblAmount,
                                    new StackLayout
                                    {
                                        Margin = new Thickness(20, 1, 1, 2),
                                        Orientation = StackOrientation.Horizontal,
                                        Padding = thickness,
                                        Spacing = 2,
                                        Children =
                                        {
                                            lblBalance,
                                            lblLimit
                                        }
                                    },
                                    lblGrandTotal
                                }
                            }
                        }
                    };

                    // Whichever branch runs, slItemPriceUnit ends up holding the price block that
                    // is placed beside the quantity group below.
                    slItemPriceUnit = slImageNameCount;
                }
                else
                {
                    var slNameCount = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Padding = thickness,
                        Spacing = 0,
                        Children =
                        {
                            lblAmount,
                            new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                Padding = thickness,
                                Margin = thickness,
                                Spacing = 1,
                                Children =
                                {
                                    lblBalance,
                                    lblLimit
                                }
                            },
                            lblGrandTotal
                        }
                    };
                    slItemPriceUnit = slNameCount;
                }

                // Top block of the row: product name with the "free" badge beside it, and the
                // product code underneath. The price and quantity line is appended to it after it
                // is built.
                var slpriceandunit = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 0,
                    Children =
                        {
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children ={
                                new StackLayout{
									Orientation = StackOrientation.Vertical,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Margin = new Thickness(2, 0,0, 0),
                                    Padding = new Thickness(0, 0, 0, 0),
                                    Spacing = 0,
                                    Children ={
                                        new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Spacing = 4,
                                                Children ={
                                                lbProductName,
                                                    lblFree
                                            }
                                        },
                                        lbProductCode
                                    }
                                }
                            }
                        }
                    }
                };

                var slFullName = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(2, 0, 0, 1),
                    WidthRequest = 50,
                    Spacing = 20,
                    Children ={
                        slItemPriceUnit,
                        slUnitQuantity
                    }
                };
                // Appended after construction so that the name and code stay above the price and
                // quantity line.
                slpriceandunit.Children.Add(slFullName);

                // Narrow 5-unit colour strip on the left edge of the row. Its colour and
                // visibility are bound below to BackColorFormatted and IsVBoxVisible.
                var image = new BoxView { WidthRequest = 5, VerticalOptions = LayoutOptions.FillAndExpand, IsVisible = false };

                // Name label text and colours come from the transaction, so a line can be
                // highlighted through BackColorFormatted and ForeColorFormatted.
                lbProductName.SetBinding(Label.TextProperty, "Label1");
                lbProductName.SetBinding(Label.BackgroundColorProperty, "BackColorFormatted");
                lbProductName.SetBinding(Label.TextColorProperty, "ForeColorFormatted");
                lbProductCode.SetBinding(Label.TextProperty, "Label2");
                btQuantity.SetBinding(Button.TextProperty, "Quantity");
                // The picker lists the transaction's Units, selects its Unit and shows each unit
                // by its Name property.
                btnUnit.SetBinding(Picker.ItemsSourceProperty, "Units");
                btnUnit.SetBinding(Picker.SelectedItemProperty, "Unit");
                btnUnit.ItemDisplayBinding = new Binding("Name");
                lblAmount.SetBinding(Label.TextProperty, "FormattedSalesPrice");
                lblBalance.SetBinding(Label.TextProperty, "FormattedBalance");
                lblBalance.SetBinding(Label.TextColorProperty, "BalanceColor");

				lblGrandTotal.SetBinding(Label.TextProperty, "FormattedGrandTotal");
                // The orange badge shows the pending-order text and is visible only when
                // IsPendingOrderVisible is true. Its text is refreshed by the keypad dismiss
                // handler when an order item matches.
                lblLimit.SetBinding(Label.TextProperty, "PendingOrderQtyFormatted");
                lblLimit.SetBinding(Label.IsVisibleProperty, "IsPendingOrderVisible");
                lblFree.SetBinding(Label.IsVisibleProperty, "IsFree");

                image.SetBinding(BoxView.ColorProperty, "BackColorFormatted");
                image.SetBinding(BoxView.IsVisibleProperty, "IsVBoxVisible");

                var stactlayoutdis = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Transparent,
                    Spacing = 0,
                    Children ={ image, slpriceandunit }
                };

                // RowColor is bound on both the outer row and the inner block, so the whole row
                // takes the line's colour, including the area beside the strip.
                slpriceandunit.SetBinding(VisualElement.BackgroundColorProperty, "RowColor");
                stactlayoutdis.SetBinding(VisualElement.BackgroundColorProperty, "RowColor");

                // The horizontal stack holding the strip and the content block becomes the cell's
                // view.
                View = stactlayoutdis;
            }

            async void BtQuantity_Clicked(Button sender)
            {
                // The cell's binding context is the row's product transaction. It becomes the
                // keypad's target object and is passed back through selectedObject when the keypad
                // closes.
                var npt = this.BindingContext as NSProductTransaction;
                // One keypad popup is created on the first tap, kept in the application properties
                // and reused by every row after that.
                ppKeypad keypad = AppVALVIVIO.Current.Properties["ITKeypad"] as ppKeypad;
                if (keypad == null)
                {
                    keypad = new ppKeypad(Popups.enumKeypadType.Quantity);
                    AppVALVIVIO.Current.Properties["ITKeypad"] = keypad;
                }

                // The shared keypad's state is reset for this row before it is shown: target
                // object, closing flag and quantity mode.
                keypad.selectedObject = npt;
                keypad.isClosing = false;
                keypad.ChangeType(Popups.enumKeypadType.Quantity);
                // Subscribed on every open; the handler removes itself as soon as it runs, so each
                // open is paired with one call.
                keypad.OnDismiss += Keypad_OnDismiss;

                try
                {
                    // Closes any popups already open so the keypad is the only one shown. Any
                    // exception here is caught and ignored so the keypad is still pushed.
                    await PopupNavigation.Instance.PopAllAsync();
                }
                catch
                {
                }

                try
                {
                    // A failure to show the keypad is also caught and ignored, and the handler
                    // stays subscribed until a later dismiss.
                    await PopupNavigation.Instance.PushAsync(keypad);
                }
                catch
                {
                }


            }

            /// <summary>
            /// Runs when the shared keypad closes. It works on the keypad's selectedObject rather
            /// than on this cell's binding context, because the keypad instance is shared between
            /// rows.
            /// </summary>
            private void Keypad_OnDismiss(object sender, Popups.KeypadDismissEvent e)
            {
                var _it = AppVALVIVIO.Current.Properties["ITKeypad"] as Popups.ppKeypad;
                // Detached first so the next opening of the shared keypad, possibly from another
                // row, does not call this cell's handler again.
                _it.OnDismiss -= Keypad_OnDismiss;

                (_it.selectedObject as NSProductTransaction).Quantity = _it.value;
                // Slip that the repriced or newly matched line belongs to.
                NSProductSlip slip = AppVALVIVIO.Current.Properties["SLIP"] as NSProductSlip;
                // When an order-item list is in the properties, the line is reconciled with its
                // order item, matched by DispatchItem against the item's Oid. Otherwise the slip
                // reprices the line directly.
                if (AppVALVIVIO.Current.Properties["WMSOITMS"] != null)
                {
                    var _itf = _it.selectedObject as NSProductTransaction;
                    var orderItems = AppVALVIVIO.Current.Properties["WMSOITMS"] as List<raProductTransaction>;
                    // A line already in the slip only needs its "entered / ordered" text
                    // refreshed; its prices and discounts are left as they are.
                    if (_itf.IsInSlip)
                    {
                        var rapt = orderItems.Find(x => x.Oid == _itf.DispatchItem);
                        if (rapt != null)
                        {
                            // The ordered quantity is converted into the line's unit through its
                            // numerator and denominator. For example, an order quantity of 4 in a
                            // unit with numerator 6 and denominator 1, with 3 entered, shows "3 /
                            // 24".
                            _itf.DispatchItemQuantityString = _itf.Quantity.ToString() + " / " + ((rapt.Quantity * _itf.Unit.Numerator) / _itf.Unit.Denominator).ToString();
                            // Raises the change notice so the pending-order badge re-reads its
                            // text.
                            _itf.UpdatePropertyBinding("PendingOrderQtyFormatted");

                        }
                    }
                    else
                    {
                        // A line not yet in the slip takes its campaign flags, price and discount
                        // values from the matching order item and is added to the slip. Without a
                        // match nothing is added, but the new quantity stays on the line.
                        var rapt = orderItems.Find(x => x.Oid == _itf.DispatchItem);

                        if (rapt != null)
                        {
                            _itf.DispatchItemQuantityString = _itf.Quantity.ToString() + " / " + ((rapt.Quantity * _itf.Unit.Numerator) / _itf.Unit.Denominator).ToString();
                            _itf.UpdatePropertyBinding("PendingOrderQtyFormatted");
                            _itf.IsInSlip = true;
                            _itf.FFold = rapt.FFold;
                            _itf.FDiscount = rapt.FDiscount;
                            _itf.FGiven = rapt.FGiven;
                            _itf.SetGuid = rapt.SetGuid;
                            _itf.OptionalCampaign = rapt.OptionalCampaign;
                            _itf.IsFree = rapt.IsFree;
                            _itf.UnitPrice = rapt.UnitPrice;
                            // Marking the price as modified keeps the copied order price when
                            // BtnUnit_SelectedIndexChanged runs later, because that handler
                            // reprices only lines that are not marked.
                            _itf.IsPriceModified = true;
                            _itf.IsInSlip = true;
                            // Discount values are copied only into the line's existing discount
                            // lines of the same DiscountType. Order discount types the line lacks
                            // are skipped.
                            foreach (var _d in rapt.DiscountLines)
                            {
                                var _dis = _itf.DiscountLines.Find(x => x.DiscountType == _d.DiscountType);
                                if (_dis != null)
                                {
                                    _dis.Rate = _d.Rate;
                                    _dis.Discount = _d.Discount;
                                    _dis.Given = _d.Given;
                                    _dis.IsModified = true;
                                }
                            }
                            // The line joins the slip only on this path, after all order values
                            // have been copied onto it.
                            slip.Items.Add(_itf);
                        }
                    }
                }
                else
                {
                    //apply product to transaction
                    slip.ApplyPriceAndVat(_it.selectedObject as NSProductTransaction);
                }
            }


            /// <summary>
            /// Recomputes the line's VAT rate and prices from ConditionHelper.GetProductPrice when
            /// the unit changes. It does nothing when the line has no unit or its price is already
            /// marked as modified.
            /// </summary>
            private void BtnUnit_SelectedIndexChanged(object sender, EventArgs e)
            {
                var rap = this.BindingContext as NSProductTransaction;
                NSProductSlip slip = AppVALVIVIO.Current.Properties["SLIP"] as NSProductSlip;
                if (!rap.IsPriceModified && rap.Unit != null)
                {
                    var _pap = ConditionHelper.GetProductPrice(rap, slip);
                    rap.VAT = _pap.VAT;
                    rap.IsVATIncluded = _pap.IsVATInc;
                    // The looked-up price is treated as gross when VAT is included and as net
                    // otherwise. The other figure is derived by dividing or multiplying by (VAT +
                    // 100) / 100.
                    if (rap.IsVATIncluded)
                    {
                        rap.VATPrice = _pap.Price;
                        rap.UnitPrice = Convert.ToDouble(rap.VATPrice) / (((rap.VAT + 100) / 100));
                    }
                    else
                    {
                        rap.UnitPrice = _pap.Price;
                        rap.VATPrice = Convert.ToDouble(rap.UnitPrice) * (((rap.VAT + 100) / 100));
                    }
                    //if discountless, kill all discount on row
                    if (_pap.Discountless)
                    {
                        // For a price flagged as discountless, every discount line on the row is
                        // zeroed or cleared and marked modified, so the removal is treated as a
                        // change.
                        foreach (NSProductDiscountLine dl in rap.DiscountLines)
                        {
                            dl.Rate = 0;
                            dl.GivenLimit = null;
                            dl.Discount = null;
                            dl.Given = null;
                            dl.IsModified = true;
                        }
                    }
                }
            }

        }
    }
}

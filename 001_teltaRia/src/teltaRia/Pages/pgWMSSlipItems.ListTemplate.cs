/*
 * Two code-built list cells show the lines of a product slip, and each fills in data on its bound
 * NSProductTransaction when it is bound. Both read the current NSProductSlip from
 * Application.Current.Properties["SLIP"], look up a barcode when one is missing, and price items
 * that are not in the slip, not user-modified and still at zero price, splitting the price into
 * net and VAT-included amounts. SlipItemTemplate also caches the pending order quantity for the
 * slip's account. SlipItemListTemplate adds price and quantity buttons that open a shared keypad
 * popup and write the entered value back to the item when it is dismissed.
 */
using Acr.UserDialogs;
using DLToolkit.Forms.Controls;
using mobileNSCoreLib.Data;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using SlideOverKit;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages
{
    public partial class pgWMSSlipItems : SlideOverKit.MenuContainerPage, INSPage
    {
        #region SETS
        public partial class SlipItemTemplate : ViewCell
        {
            /// <summary>
            /// Runs each time the cell is given a row and changes the bound item itself, so a value
            /// it fills in stays on that item after the cell is recycled for another row.
            /// </summary>
            protected override void OnBindingContextChanged()
            {
                var selItem = (this.BindingContext as NSProductTransaction);
                // The current slip must already be stored under "SLIP" before rows bind, because
                // it is dereferenced for its account and passed to the price lookup.
                var currentItemSlip = Application.Current.Properties["SLIP"] as NSProductSlip;

                // The pending quantity is fetched only while it has no value, so each item calls
                // the service once; if neither account is set it stays null and the lookup is
                // tried again on the next bind.
                if (!selItem.PendingOrderQty.HasValue)
                {
                    NSCurrAcc currAcc = (NSCurrAcc)currentItemSlip.CurrAcc;

                    //Eğer farklı malzeme gönderilecekse (Ör. Satıcı firma Outlet) siparişlere sevk edilecek firma üzerinden bakılmalı
                    if (currentItemSlip.DispatchCurrAcc != null)
                    {
                        currAcc = (NSCurrAcc)currentItemSlip.DispatchCurrAcc;
                    }

                    if (currAcc != null)
                        selItem.PendingOrderQty = AppVALVIVIO.odService.GetProductPendingOrderQty(selItem.Product, currAcc.OID, selItem.Unit.OID);
                }

                // An empty string marks a barcode that was looked up and not found, so the service
                // is not queried again for that item on later binds.
                if (selItem.Barcode == null)
                {
                    selItem.Barcode = AppVALVIVIO.odService.GetProductUnitBarcodeAtleasOne(selItem.Product, selItem.Unit.OID);
                    if (selItem.Barcode == null)
                        selItem.Barcode = "";
                }

                // Only items not yet in the slip, whose price the user has not set and which are
                // still at zero, get a price from the lookup; anything already priced keeps its
                // amounts.
                if (!selItem.IsInSlip && !selItem.IsPriceModified && selItem.UnitPrice == 0)
                {
                    var productJsonPrice = ConditionHelper.GetProductPrice(selItem, currentItemSlip);
                    selItem.VAT = productJsonPrice.VAT;
                    selItem.IsVATIncluded = productJsonPrice.IsVATInc;

                    // The lookup returns either a gross or a net price, flagged by IsVATInc; the
                    // other amount is derived with the factor (VAT + 100) / 100, dividing in one
                    // branch and multiplying in the other.
                    if (selItem.IsVATIncluded == true)
                    {
                        selItem.VATPrice = productJsonPrice.Price;
                        selItem.UnitPrice = Convert.ToDouble(selItem.VATPrice) / ((selItem.VAT + 100) / 100);
                    }
                    else
                    {
                        selItem.UnitPrice = productJsonPrice.Price;
                        selItem.VATPrice = Convert.ToDouble(selItem.UnitPrice) * ((selItem.VAT + 100) / 100);
                    }

                    // For a product priced as discountless, every discount line is reset to rate
                    // zero with its amounts cleared, and flagged as modified.
                    if (productJsonPrice.Discountless)
                    {
                        foreach (var x in selItem.DiscountLines)
                        {
                            x.Rate = 0;
                            x.GivenLimit = null;
                            x.Discount = null;
                            x.Given = null;
                            x.IsModified = true;
                        }
                    }
                }
                // The base call comes after the item is filled in, so the cell's bindings see the
                // updated values.
                base.OnBindingContextChanged();
            }

            protected override void OnDisappearing()
            {
                base.OnDisappearing();
            }
        }
        /// <summary>
        /// A row laid out in code: the product labels and a free badge on top, then the price
        /// button and the quantity × unit group below; price and quantity are entered through a
        /// keypad popup, not typed in place.
        /// </summary>
        public class SlipItemListTemplate : ViewCell
        {
            Button btQuantity;
            Button btPrice;
            Picker btnUnit;
            /// <summary>
            /// One keypad per cell, created on first use and reused for each later tap.
            /// </summary>
            ppKeypad keypad;
            /// <summary>
            /// Remembers which button opened the keypad, so the dismiss handler knows whether the
            /// value is a price or a quantity.
            /// </summary>
            Button keypadButton;

            public SlipItemListTemplate()
            {
                var currentItemSlip = Application.Current.Properties["SLIP"] as NSProductSlip;
                var lb1 = new Xamarin.Forms.Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                };

                var lb2 = new Xamarin.Forms.Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };

                // The disabled entry sits under the button added after it in the same grid cell,
                // so the row looks like an input box while taps reach the button.
                Entry entryQuantity = new Entry()
                {
                    WidthRequest = 75,
                    IsEnabled = false
                };

                btQuantity = new Button()
                {
                    WidthRequest = 75,
                    Style = Styles.EntryKeypadButtonStyle,
                    Command = new Command(() => BtQuantity_Clicked(btQuantity)),
                };

                Grid gridQuantity = new Grid { Padding = new Thickness(0, 0, 0, 0), WidthRequest = 70 };
                gridQuantity.Children.Add(entryQuantity);
                gridQuantity.Children.Add(btQuantity);


                Entry entryPrice = new Entry()
                {
                    WidthRequest = 75,
                    IsEnabled = false
                };

                btPrice = new Button()
                {
                    WidthRequest = 75,
                    Style = Styles.EntryKeypadButtonStyle,
                    Command = new Command(() => BtQuantity_Clicked(btPrice)),
                };

                Grid gridPrice = new Grid { Padding = new Thickness(0, 0, 0, 0), WidthRequest = 70 };
                gridPrice.Children.Add(entryPrice);
                gridPrice.Children.Add(btPrice);


                btnUnit = new Picker()
                {
                    Style = Styles.PickerStyle,
                };
                // The unit picker shows the bound unit but cannot be changed here; the light blue
                // background marks it as read-only.
                btnUnit.IsEnabled = false;

                if (!btnUnit.IsEnabled) btnUnit.BackgroundColor = Color.FromHex("#BBDEFB");

                lb1.SetBinding(Label.TextProperty, "Label1");
                lb2.SetBinding(Label.TextProperty, "Label2");
                btQuantity.SetBinding(Button.TextProperty, "Quantity");
                btPrice.SetBinding(Button.TextProperty, "UnitPrice");

                btnUnit.SetBinding(Picker.ItemsSourceProperty, "Units");
                btnUnit.SetBinding(Picker.SelectedItemProperty, "Unit");
                btnUnit.ItemDisplayBinding = new Binding("Name");

                // Quantity can be edited only when the item's CanEditQuantity is true; the price
                // button has no such binding.
                btQuantity.SetBinding(VisualElement.IsEnabledProperty, "CanEditQuantity");

                Label lbFree = new Label()
                {
                    Text = " " + Resx.AppLocalization.LBL_FREE + " ",
                    BackgroundColor = Color.FromHex("#EF6C00"),
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                };

                // The orange free badge beside the main label appears only when IsFree is true.
                lbFree.SetBinding(Label.IsVisibleProperty, "IsFree");
                StackLayout stackWrapper = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
                StackLayout stackTop = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };

                StackLayout stackLabels = new StackLayout { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(5, 1, 0, 0), Padding = new Thickness(0, 0, 0, 0), Spacing = 0 };
                StackLayout stackLabels1 = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 4 };
                stackLabels1.Children.Add(lb1);
                stackLabels1.Children.Add(lbFree);
                stackLabels.Children.Add(stackLabels1);
                stackLabels.Children.Add(lb2);

                stackTop.Children.Add(stackLabels);

                StackLayout stackBottom = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(2, 1, 2, 1),
                    WidthRequest = 50,
                    Spacing = 20
                };

                StackLayout stackBottomWrapper1 = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 0, 0, 0),
                };

                stackBottomWrapper1.Children.Add(new Label { Text = Resx.AppLocalization.LBL_PRICE, VerticalTextAlignment = TextAlignment.Center });
                stackBottomWrapper1.Children.Add(gridPrice);

                StackLayout stackBottomWrapper2 = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 0, 0, 0),
                };
                stackBottomWrapper2.Children.Add(gridQuantity);
                stackBottomWrapper2.Children.Add(new Label { Text = "X", VerticalTextAlignment = TextAlignment.Center });
                stackBottomWrapper2.Children.Add(btnUnit);

                stackBottom.Children.Add(stackBottomWrapper1);
                stackBottom.Children.Add(stackBottomWrapper2);

                stackWrapper.Children.Add(stackTop);
                stackWrapper.Children.Add(stackBottom);

                StackLayout mainContainer = stackWrapper;

                StackLayout viewCell = new StackLayout();
                viewCell.Children.Add(mainContainer);

                // RowColor is bound on both the inner and outer stack so the whole cell area takes
                // the row's colour.
                stackWrapper.SetBinding(VisualElement.BackgroundColorProperty, "RowColor");
                viewCell.SetBinding(VisualElement.BackgroundColorProperty, "RowColor");
                View = viewCell;
            }
            /// <summary>
            /// Points the keypad at this cell's item, sets its mode from the sender, and shows it
            /// as the only popup.
            /// </summary>
            async void BtQuantity_Clicked(Button sender)
            {
                var currentSlipItem = this.BindingContext as NSProductTransaction;

                if (keypad == null)
                {
                    keypad = new ppKeypad(enumKeypadType.Quantity);
                }

                keypad.selectedObject = currentSlipItem;
                keypad.isClosing = false;
                keypadButton = sender;
                // Tapping price opens the keypad in Price mode, any other sender opens it in
                // Quantity mode.
                keypad.ChangeType(sender == btPrice ? enumKeypadType.Price : enumKeypadType.Quantity);
                // The keypad is reused, so the handler is removed before it is added again,
                // keeping exactly one subscription however many times it is opened.
                keypad.OnDismiss -= Keypad_OnDismiss;
                keypad.OnDismiss += Keypad_OnDismiss;

                // Any open popups are closed before the keypad is pushed; errors from either call
                // are swallowed so a failed popup call does not escape this handler.
                try { await PopupNavigation.Instance.PopAllAsync(true); } catch { }
                try { await PopupNavigation.Instance.PushAsync(keypad, true); } catch { }
            }

            /// <summary>
            /// The handler unsubscribes itself first, then writes the keypad value to the item the
            /// keypad was opened for.
            /// </summary>
            private void Keypad_OnDismiss(object s, KeypadDismissEvent ev)
            {
                keypad.OnDismiss -= Keypad_OnDismiss;
                var returnObject = keypad.selectedObject as NSProductTransaction;
                if (keypadButton == btPrice)
                {
                    // Entering 0 as the price stores 0 and clears IsPriceModified, so on a later
                    // bind an item not yet in the slip is priced again from the lookup; any
                    // non-zero value marks the price as set by the user.
                    returnObject.IsPriceModified = keypad.value != 0;
                    returnObject.UnitPrice = keypad.value;
                }
                else
                    returnObject.Quantity = keypad.value;
            }

            private void BtnUnit_SelectedIndexChanged(object sender, EventArgs e)
            {
                var selItem = (this.BindingContext as NSProductTransaction);
                var currentItemSlip = Application.Current.Properties["SLIP"] as NSProductSlip;
                if (!selItem.IsPriceModified && selItem.Unit != null)
                {
                    var productJsonPrice = ConditionHelper.GetProductPrice(selItem, currentItemSlip);
                    selItem.VAT = productJsonPrice.VAT;
                    selItem.IsVATIncluded = productJsonPrice.IsVATInc;

                    if (selItem.IsVATIncluded == true)
                    {
                        selItem.VATPrice = productJsonPrice.Price;
                        selItem.UnitPrice = Convert.ToDouble(selItem.VATPrice) / ((selItem.VAT + 100) / 100);
                    }
                    else
                    {
                        selItem.UnitPrice = productJsonPrice.Price;
                        selItem.VATPrice = Convert.ToDouble(selItem.UnitPrice) * ((selItem.VAT + 100) / 100);
                    }

                    if (productJsonPrice.Discountless)
                    {
                        foreach (var x in selItem.DiscountLines)
                        {
                            x.Rate = 0;
                            x.GivenLimit = null;
                            x.Discount = null;
                            x.Given = null;
                            x.IsModified = true;
                        }
                    }
                }
            }

            /// <summary>
            /// Same barcode and pricing steps as SlipItemTemplate, without the pending order
            /// lookup; the slip is read only when an item actually needs a price.
            /// </summary>
            protected override void OnBindingContextChanged()
            {
                var selItem = (this.BindingContext as NSProductTransaction);

                // Empty string, not null, is stored when no barcode exists, so the lookup happens
                // at most once per item.
                if (selItem.Barcode == null)
                {
                    selItem.Barcode = AppVALVIVIO.odService.GetProductUnitBarcodeAtleasOne(selItem.Product, selItem.Unit.OID);
                    if (selItem.Barcode == null)
                        selItem.Barcode = "";
                }

                // The same rule decides pricing: not in the slip, not user-modified, and still
                // zero; a user-entered price or an existing line's price is never overwritten
                // here.
                if (!selItem.IsInSlip && !selItem.IsPriceModified && selItem.UnitPrice == 0)
                {
                    NSProductSlip currentItemSlip = Application.Current.Properties["SLIP"] as NSProductSlip;

                    var productJsonPrice = ConditionHelper.GetProductPrice(selItem, currentItemSlip);
                    selItem.VAT = productJsonPrice.VAT;
                    selItem.IsVATIncluded = productJsonPrice.IsVATInc;

                    // For VAT-included prices the looked-up value becomes VATPrice and the net
                    // price is derived from it; otherwise the looked-up value is the net price and
                    // VATPrice is derived.
                    if (selItem.IsVATIncluded == true)
                    {
                        selItem.VATPrice = productJsonPrice.Price;
                        selItem.UnitPrice = Convert.ToDouble(selItem.VATPrice) / ((selItem.VAT + 100) / 100);
                    }
                    else
                    {
                        selItem.UnitPrice = productJsonPrice.Price;
                        selItem.VATPrice = Convert.ToDouble(selItem.UnitPrice) * ((selItem.VAT + 100) / 100);
                    }

                    // Discountless products have all their discount lines zeroed and flagged as
                    // modified, as in SlipItemTemplate.
                    if (productJsonPrice.Discountless)
                    {
                        foreach (var x in selItem.DiscountLines)
                        {
                            x.Rate = 0;
                            x.GivenLimit = null;
                            x.Discount = null;
                            x.Given = null;
                            x.IsModified = true;
                        }
                    }
                }
                base.OnBindingContextChanged();
            }

            protected override void OnDisappearing()
            {
                base.OnDisappearing();
            }
        }
        #endregion
    }
}

/*
 * Builds the list-row cell for product lines on a slip, and opens a keypad popup when a row's
 * quantity button is tapped. The SlipItemTemplate constructor lays out labels, a quantity button
 * and a unit picker, then binds them to properties of the row's binding context. Whether the price
 * label shows custom line data, whether stock figures are hidden and whether an image column
 * appears are decided once per cell, from Application.Current.Properties and the P0695 parameter.
 * Tapping the quantity button reads the bound NSProductTransaction, picks a decimal or integer
 * keypad from whether its unit is divisible, and shows one keypad instance that is kept in
 * Application.Current.Properties["ITKeypad"] and shared by all rows.
 */
using System;
using mobileNSCoreLib;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Plugin.Geolocator;
using SlideOverKit;
using Xamarin.Forms;
using teltaRia.Pages.Popups;
using Xamarin.Essentials;
using mobileNSCoreLib.UI;

namespace teltaRia.Pages
{
    public partial class pgSlipItems : MenuContainerPage, INSPage
    {
        public partial class SlipItemTemplate : ViewCell
        {
            /// <summary>
            /// Builds the whole row once per cell instance. Layout and price-binding choices read
            /// app state only here, so a cell keeps the layout it was built with even if that state
            /// changes later.
            /// </summary>
            public SlipItemTemplate()
            {
                // The slip is read only to decide, further down, which property the price label
                // binds to.
                var db = Application.Current.Properties["SLIP"] as NSProductSlip;

                //create the view elements
                var lbName = new Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.Large),
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                };

                // The code line is truncated at the tail, so a long code stays on one line instead
                // of wrapping and pushing the row taller.
                var lbCode = new Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.Default),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                    LineBreakMode = LineBreakMode.TailTruncation
                };

                // The disabled entry only supplies the look of an input box. The button placed
                // over it in the same grid cell takes the taps, so the soft keyboard never opens
                // and the keypad popup is used instead.
                var txtQuantityNormal = new Entry
                {
                    WidthRequest = 70,
                    IsEnabled = false
                };

                // The command passes the button itself, but the handler works from the cell's
                // BindingContext, not from the sender.
                btQuantity = new Button
                {
                    WidthRequest = 75,
                    Style = Styles.EntryKeypadButtonStyle,
                    Command = new Command(() => {BtQuantity_Clicked(btQuantity);})
                };

                // Rows whose CanEditQuantity is false get a disabled button, so the keypad cannot
                // be opened for them.
                btQuantity.SetBinding(Button.IsEnabledProperty, "CanEditQuantity");

                // Both children sit in the grid's single default cell, and the button, added last,
                // is drawn on top of the entry.
                var txtQuantity = new Grid()
                {
                    Padding = new Thickness(0,0,0,0),
                    Margin = new Thickness(0, 0, 0, 0),
                    WidthRequest = 70,
                    Children = {
                            txtQuantityNormal,
                            btQuantity,
                        }
                };

                // The picker lists the row's Units and shows each unit's Name, but it is never
                // enabled here, so it only displays the current unit.
                btnUnit = new Picker()
                {
                    Style = Styles.PickerStyle,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                
                btnUnit.IsEnabled = false;
                // Because IsEnabled was set to false just above, this branch is always taken and
                // the picker always gets the light blue background.
                if (btnUnit.IsEnabled == false)
                {
                    btnUnit.BackgroundColor = Color.FromHex("#BBDEFB");
                }

                var lblPrice = new Label
                {
                    Margin = new Thickness(20, 1, 1, 2),
                    TextColor = Color.FromHex("#9797A0"),
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.Default)
                };

                var lblBalance = new Label
                {
                    Margin = new Thickness(20, 1, 1, 2),
                    TextColor = Color.FromHex("#9797A0"),
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.Default)
                };
                // The pending-order badge appears beside the balance only when the row's
                // IsPendingOrderVisible is true.
                var lblPQty = new Label
                {
                    MinimumWidthRequest = 30,
                    VerticalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Color.FromHex("#EF6C00"),
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.Default)
                };
                var lblSP = new Label
                {
                    Margin = new Thickness(30, 1, 1, 2),
                    TextColor = Color.FromHex("#9797A0"),
                    FontAttributes = FontAttributes.Bold,
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.Default)
                };
                // The padding spaces around the localized text keep the orange badge from hugging
                // the word.
                var lblFree = new Label()
                {
                    Text = " " + teltaRia.Resx.AppLocalization.LBL_FREE + " ",
                    VerticalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Color.FromHex("#EF6C00"),
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof (Label))
                };

                // Right padding of 1 is shared by the inner stacks of both layout variants.
                var padding = new Thickness(0, 0, 1, 0);


                StackLayout stlInnerHolder;
                StackLayout stlIbColQuantity;

                // The quantity column is pushed to the right edge of the second row and reads as
                // "quantity X unit".
                stlIbColQuantity = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 6, 2, 6),
                    Children = {
                        txtQuantity,
                        new Label
                        {
                            Text = "X", 
                            VerticalTextAlignment = TextAlignment.Center
                        },
                        btnUnit
                    }
                };

                // The check is for a non-null value; any non-null value under "PNDSP" hides both
                // the balance and the grand total.
                if (Application.Current.Properties["PNDSP"] != null)
                {
                    // Sorguya göre stok miktarını göstermediğimiz durumlarda ekranda gözükmesini engelliyoruz.
                    lblBalance.IsVisible = false;
                    lblSP.IsVisible = false;
                }

                StackLayout stlOuterHolder;
                // Both branches put the same three pieces in the same order (price, then balance
                // with pending badge, then grand total). The image variant only adds a 100-wide
                // image on the left and nests the text column beside it.
                if (ParamHelper.GetBoolParameterValue("P0695")) // Satış sipariþi ürün satýrýnda Resim gösterimi seçeneði
                {
                    var imageSource = new Image()
                    {
                        HorizontalOptions = LayoutOptions.Fill,
                        WidthRequest = 100,
                        Aspect = Aspect.AspectFit
                    };

                    // The image comes from each row's ImageUrl, so rows without an image leave the
                    // space blank at the requested width.
                    imageSource.SetBinding(Image.SourceProperty, "ImageUrl");

                    stlInnerHolder = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = padding,
                        Spacing = 2,
                        Children =
                        {
                            imageSource,
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                Padding = padding,
                                Spacing = 1,
                                Children =
                                {
                                    lblPrice,
                                    new StackLayout()
                                    {
                                        Margin = new Thickness(20, 1, 1, 2),
                                        Orientation = StackOrientation.Horizontal,
                                        Padding = padding,
                                        Spacing = 2,
                                        Children = {
                                            lblBalance,
                                            lblPQty
                                        }
                                    },
                                    lblSP
                                }
                            }
                        }
                    };
                }
                else
                {
                    // Without an image, the price, balance and total stack directly in one
                    // vertical column with no spacing.
                    stlInnerHolder = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Padding = padding,
                        Spacing = 0,
                        Children =
                        {
                            lblPrice
                        }
                    };

                    stlInnerHolder.Children.Add(new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Padding = padding,
                        Margin = padding,
                        Spacing = 1,
                        Children = {
                            lblBalance,
                            lblPQty
                        }
                    });

                    stlInnerHolder.Children.Add(lblSP);
                }

                // The outer stack has two rows: the top row holds the name with the free badge and
                // the code beneath them, and the bottom row holds the price column on the left and
                // the quantity column on the right.
                stlOuterHolder = new StackLayout()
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
                                Children =
                                {
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Margin = new Thickness(2, 0, 0, 0),
                                        Padding = new Thickness(0, 0, 0, 0),
                                        Spacing = 0,
                                    Children =
                                    {
                                        new StackLayout
                                        {
                                            Orientation = StackOrientation.Horizontal,
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            Spacing = 4,
                                            Children =
                                            {
                                                lbName,
                                                lblFree
                                            }
                                        },
                                        lbCode
                                        }
                                    }
                                }
                            },
                            new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Padding = new Thickness(2,0,0,1),
                                WidthRequest = 50,
                                Spacing = 20,
                                Children = {
                                    stlInnerHolder,
                                    stlIbColQuantity
                                }
                            }
                        }
                };

                // The 5-wide strip at the left edge uses the same color as the name background,
                // and it takes space only when IsVBoxVisible is true.
                var lblStatus = new BoxView()
                {
                    WidthRequest = 5,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    IsVisible = false
                };

                lbName.SetBinding(Label.TextProperty, "Label1");
                // Both the name's background and its text color come from the row, so the name can
                // be highlighted per product.
                lbName.SetBinding(Label.BackgroundColorProperty, "BackColorFormatted");
                lbName.SetBinding(Label.TextColorProperty, "ForeColorFormatted");

                lbCode.SetBinding(Label.TextProperty, "Label2");
                btQuantity.SetBinding(Button.TextProperty, "Quantity");
                btnUnit.SetBinding(Picker.ItemsSourceProperty, "Units");
                btnUnit.SetBinding(Picker.SelectedItemProperty, "Unit");
                // ItemDisplayBinding makes the picker show each unit's Name while SelectedItem
                // stays bound to the unit object itself.
                btnUnit.ItemDisplayBinding = new Binding("Name");

                // A slip with custom line data shows CustomLineData1 in the price slot for every
                // row instead of the formatted sales price.
                if (db.HasCustomLineData)
                {
                    lblPrice.SetBinding(Label.TextProperty, "CustomLineData1");
                }
                else
                {
                    lblPrice.SetBinding(Label.TextProperty, "FormattedSalesPrice");
                }

                lblBalance.SetBinding(Label.TextProperty, "FormattedBalance");
                // The balance text color is also row-driven, so a stock level can be flagged by
                // color.
                lblBalance.SetBinding(Label.TextColorProperty, "BalanceColor");
                lblSP.SetBinding(Label.TextProperty, "FormattedGrandTotal");
                lblPQty.SetBinding(Label.TextProperty, "PendingOrderQtyFormatted");
                lblPQty.SetBinding(Label.IsVisibleProperty, "IsPendingOrderVisible");
                // The free badge is visible only for rows whose IsFree is true.
                lblFree.SetBinding(Label.IsVisibleProperty, "IsFree");

                lblStatus.SetBinding(BoxView.ColorProperty, "BackColorFormatted");
                lblStatus.SetBinding(BoxView.IsVisibleProperty, "IsVBoxVisible");

                // The dock puts the status strip and the row content side by side with no spacing,
                // so the strip sits flush against the content.
                var dock = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Transparent,
                    Spacing = 0,
                    Children ={
                        lblStatus,
                        stlOuterHolder
                    }
                };

                stlOuterHolder.SetBinding(StackLayout.BackgroundColorProperty, "RowColor");
                // RowColor is applied to both the content and the dock, so the whole row,
                // including any space around the hidden strip, shares one background.
                dock.SetBinding(StackLayout.BackgroundColorProperty, "RowColor");

                //add to parent view
                View = dock;
            }

            /// <summary>
            /// The row to edit comes from this cell's BindingContext. Because the method is async
            /// void, the click handler returns at the first await while the popup work continues.
            /// </summary>
            private async void BtQuantity_Clicked(Button sender)
            {
                var selectedProductTransaction = this.BindingContext as NSProductTransaction;

                bool forceToBeInteger = false;

                // A null unit counts as divisible, so a row without a unit gets the decimal
                // Quantity keypad. Only a unit with IsDivisible false forces whole numbers.
                if (selectedProductTransaction.Unit != null && !selectedProductTransaction.Unit.IsDivisible)
                {
                    forceToBeInteger = true;
                }

                ppKeypad keypad = Application.Current.Properties["ITKeypad"] as ppKeypad;
                // The keypad is created once, on the first tap anywhere in the list, and then
                // reused from application properties by every row.
                if (keypad == null)
                {
                    if (!forceToBeInteger)
                    {
                        keypad = new ppKeypad(enumKeypadType.Quantity);
                    }
                    else
                    {
                        keypad = new ppKeypad(enumKeypadType.Int);
                    }
                    Application.Current.Properties["ITKeypad"] = keypad;
                }

                // The shared keypad is pointed at this row and its isClosing flag is reset before
                // it is shown again.
                keypad.selectedObject = selectedProductTransaction;
                keypad.isClosing = false;

                // The type is set on every tap because the cached keypad may have been built for
                // another row. For example, the first tap on a non-divisible unit creates an Int
                // keypad, and a later tap on a divisible unit reuses that instance and switches it
                // to Quantity here.
                if (!forceToBeInteger)
                {
                    keypad.ChangeType(enumKeypadType.Quantity);
                }
                else
                {
                    keypad.ChangeType(enumKeypadType.Int);
                }

                // The dismiss handler is attached to the shared keypad instance on each tap.
                keypad.OnDismiss += Keypad_OnDismiss;

                try
                {
                    // Any popups already open are closed first, so the keypad is shown on its own.
                    // A failure here is ignored, so the push below is still tried.
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
                }
                catch
                {
                    //do nothing
                }

                try
                {
                    // A failed push is swallowed, so the tap simply shows no keypad and raises no
                    // error to the user.
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(keypad, true);
                }
                catch
                {
                    //do nothing
                }
            }
        }
    }
}

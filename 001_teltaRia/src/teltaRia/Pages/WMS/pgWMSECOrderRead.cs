/*
 * Shows the lines of one slip, lets the user scan barcodes to record reads against those lines,
 * and sends each read to the REST service. The list is loaded by PopulateListAsync and filtered by
 * RefreshItems into itemList. ProcessBarcode and the keypad dismiss handler both read itemList
 * when they decide how much may be added. ProcessBarcode either pushes a read at once or opens the
 * quantity keypad through BtQuantity_Clicked. The selection state it leaves behind
 * (_selectedproduct, _selectedunitoid, _barcodeunit, prdname, _selectedunitname) is then used by
 * Keypadq_OnDismiss. After every accepted read the list is reloaded, and focus goes back to the
 * barcode bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using teltaRia.Pages;

using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;

using SlideOverKit;

using teltaRia.Pages.Popups;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Services;
using System.Windows.Input;
using mobileNSCoreLib;
using teltaRia.Core.Data;

namespace teltaRia.Pages.WMS
{
    public class pgWMSECOrderRead : MenuContainerPage, INSPage
    {
        /// <summary>
        /// Holds the product matched by the last scan. -99 means no line matched. ProcessBarcode
        /// resets it before each match, and the keypad handlers use it to pick the lines to sum and
        /// to fill.
        /// </summary>
        int _selectedproduct = -99;
        /// <summary>
        /// Created on the first keypad request and reused afterwards, so its OnDismiss handler is
        /// subscribed only once.
        /// </summary>
        ppKeypadWithText keypadq;

        /// <summary>
        /// Sets which lines RefreshItems keeps: "U" keeps lines with Remain other than 0, and any
        /// other value keeps lines with Remain equal to 0.
        /// </summary>
        string ordertype = "U";
        public SearchBar barcodeBar;

        /// <summary>
        /// Stops RefreshItems from running again while a load is in progress. The selection handler
        /// also uses it to ignore taps during a load.
        /// </summary>
        bool _isitemsloading = false;
        /// <summary>
        /// Gets the matched line's Currency value, which is then passed to GetProductUnit as the
        /// line's unit. -1 means nothing matched.
        /// </summary>
        int _selectedunitoid = -1;
        /// <summary>
        /// The unit carried by the scanned barcode. -1 means the barcode gave no unit, and the unit
        /// comparisons are then skipped.
        /// </summary>
        int _barcodeunit = -1;
        /// <summary>
        /// The matched line's Description. It is used in the "eklendi." text shown in lblinfo after
        /// a read is added.
        /// </summary>
        string prdname = "";
        /// <summary>
        /// The matched line's Oid. It is used as the unit text in warnings and in the added-read
        /// message.
        /// </summary>
        string _selectedunitname = "";
        /// <summary>
        /// Shared by refresh, scanning and the keypad. RefreshItems replaces it with the filtered
        /// list. While completed lines are shown, it holds only rows with Remain 0, so scans find
        /// no match.
        /// </summary>
        List<raProductTransaction> itemList;

        /// <summary>
        /// Row layout for one slip line. It shows the description, PCode, Remain, Quantity, a
        /// formatted balance and a colour strip, all taken from bindings on the row's item.
        /// </summary>
        public class SlipItemTemplate : ViewCell
        {
            Button btnUnit;
            Button btQuantity;
            public SlipItemTemplate()
            {
                // Reads the "SLIP" entry from the application properties. That entry must exist
                // before any row is built, because indexing a missing key throws.
                raECSlip slip = (raECSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];
                Label lblPCode = new Label()
                {
                    TextColor = Color.FromHex("#9d9d9d"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };

                Label lblPCodeTitle = new Label()
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };

                Label lblUnitTitle = new Label()
                {
                    TextColor = Color.FromHex("#9d9d9d"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };

                Label lblUnit = new Label()
                {
                    TextColor = Color.FromHex("#9d9d9d"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };

                Entry edtQMik = new Entry()
                {
                    WidthRequest = 70,
                    IsEnabled = false
                };

                Frame frameWhBalance = new Frame()
                {
                    Margin = new Thickness(8, 8, 8, 8),
                    CornerRadius = 6,
                    Padding = new Thickness(6, 6, 6, 6),
                    BorderColor = Color.FromHex("#9d9d9d"),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Start,
                    WidthRequest = 90,
                    Content = new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Children =
                        {
                            lblPCode
                        }
                    }
                };
                btQuantity = new Button()
                {
                    WidthRequest = 65,
                    Style = Styles.EntryKeypadButtonStyle
                };
                // Both children sit in the default row and column, so the quantity button is drawn
                // over the disabled entry.
                Grid gridQMik = new Grid()
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 0),
                    WidthRequest = 60,
                    Children =
                    {
                        edtQMik,btQuantity
                    }
                };

                // This button is display only. It shows the line's Oid text and stays disabled, so
                // tapping it does nothing.
                btnUnit = new Button()
                {
                    Margin = new Thickness(0, 0, 0, 0)
                };
                btnUnit.IsEnabled = false;


                StackLayout stackMid = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 6, 2, 6),
                    Children =
                            {
                                new StackLayout()
                                {
                                    Orientation = StackOrientation.Vertical,
                                    HorizontalOptions = LayoutOptions.EndAndExpand,
                                    VerticalOptions = LayoutOptions.Center,
                                    Padding = new Thickness(0, 0, 0, 0),
                                    Children =
                                    {
                                        lblUnitTitle,
                                        new Label()
                                        {
                                            Text="Sip.Mik.",
                                            VerticalTextAlignment=TextAlignment.Start,
                                            FontSize=FontSizeHelper.GetFontSize(NSFontSize.Small)
                                        },
                                        lblUnit
                                    }
                                },
                                frameWhBalance,
                                gridQMik,
                                new Label(){
                                    Text="X",
                                    VerticalTextAlignment=Xamarin.Forms.TextAlignment.Center
                                },
                                btnUnit
                            }
                };
                StackLayout stack = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 0,
                    Children =
                    {
                        new StackLayout(){
                            Orientation=StackOrientation.Horizontal,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            Children=
                            {
                                new StackLayout() {
                                    Orientation = StackOrientation.Vertical,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Margin=new Thickness(2,0,0,0),
                                    Padding=new Thickness(0,0,0,0),
                                    Spacing=0,
                                    Children =
                                {
                                    lblPCodeTitle,
                                }},
                                }
                        },
                        new StackLayout(){
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Padding=new Thickness(2,0,0,1),

                            Children =
                            {
                                stackMid,
                            }
                        },

                    }
                };

                // A 5-wide strip on the left edge of the row. Its colour comes from
                // BackColorFormatted.
                BoxView _color = new BoxView() { WidthRequest = 5, VerticalOptions = LayoutOptions.FillAndExpand, IsVisible = true };

                // Binding paths are resolved against each row's item, which is a
                // raProductTransaction from itemList.
                lblPCode.SetBinding(Label.TextProperty, "PCode");
                lblPCodeTitle.SetBinding(Label.TextProperty, "Description");


                // The button shows how much of the line is still to be read. It has no click
                // handler in this cell.
                btQuantity.SetBinding(Button.TextProperty, "Remain");
                btnUnit.SetBinding(Button.TextProperty, "Oid");
                btnUnit.IsEnabled = false;


                // lblUnit shows the ordered Quantity. lblUnitTitle shows the warehouse balance
                // text, in the colour given by the item.
                lblUnit.SetBinding(Label.TextProperty, "Quantity");
                lblUnitTitle.SetBinding(Label.TextProperty, "WhBalanceFormatted");
                lblUnitTitle.SetBinding(Label.TextColorProperty, "WhBalanceFormattedColor");
                _color.SetBinding(BoxView.ColorProperty, "BackColorFormatted");

                StackLayout senvelope = new StackLayout()
                {
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Transparent,
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                    Children =
                    {
                    _color,
                    stack
                   }
                };

                this.View = senvelope;
            }

            protected override void OnBindingContextChanged()
            {
                var item = BindingContext;
                raECSlip slip = (raECSlip)Xamarin.Forms.Application.Current.Properties["SLIP"];


                base.OnBindingContextChanged();
            }

            protected override void OnDisappearing()
            {
                base.OnDisappearing();
            }
        }
        /// <summary>
        /// The slip passed in by the caller. Its SlipNo becomes the page title and its Note is
        /// shown on open.
        /// </summary>
        raECSlip slipInfo;
        /// <summary>
        /// Filled once during construction by a blocking service call.
        /// </summary>
        public List<NSCodeNameObject> lstIncompleteReasons;
        /// <summary>
        /// The slip id passed to WMS_GetShippingOrderSlipRead on every reload.
        /// </summary>
        string _oid;
        /// <summary>
        /// Shows the last read that was added, or "---" until a read is added.
        /// </summary>
        Label lblinfo;
        /// <summary>
        /// Builds the whole UI at once. The list itself is loaded later, in OnAppearing.
        /// </summary>
        public pgWMSECOrderRead(string Oid, raECSlip slip)
        {
            _oid = Oid;
            slipInfo = slip;
            ConstructUI();
            // A non-empty slip note is shown in an alert as soon as the page is created. The
            // constructor does not await the alert.
            if (!string.IsNullOrEmpty(slip.Note))
            {
                DisplayAlert("Müşteri Notu", slipInfo.Note, "KAPAT");
            }
        }
        public void ConstructUI()
        {
            lblinfo = new Label()
            {
                TextColor=Color.White,
                Text = @"---",
                FontAttributes = FontAttributes.Bold
            };

            // The two styles mark which filter is active. RefreshItems swaps them between the two
            // filter buttons on each reload.
            entryButton = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Button.HorizontalOptionsProperty,
                        Value = LayoutOptions.FillAndExpand
                    },
                    new Setter
                    {
                        Property = Button.BackgroundColorProperty,
                        Value = Colors.LightGray
                    },
                    new Setter
                    {
                        Property = Button.TextColorProperty,
                        Value = Color.Black
                    }
                }
            };
            entryButtonSelected = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter {
                        Property = Button.HorizontalOptionsProperty,
                        Value = LayoutOptions.FillAndExpand
                    },
                    new Setter
                    {
                        Property = Button.BackgroundColorProperty,
                        Value = Color.FromHex("#ffd500")
                    },
                    new Setter
                    {
                        Property = Button.TextColorProperty,
                        Value = Color.Black
                    }
                }
            };


            // Pressing search processes the typed or scanned text and then clears the bar, so it
            // is empty for the next scan.
            barcodeBar = new SearchBar()
            {
                Placeholder = AppLocalization.MSG_ENTERBARCODE,
                SearchCommand = new Command(async () =>
                {
                    await ProcessBarcode(barcodeBar.Text);

                    barcodeBar.Text = null;
                })
            };
            // A numeric keyboard, because barcodes are entered as digits.
            barcodeBar.Keyboard = Xamarin.Forms.Keyboard.Numeric;


            // Rows are recycled and have a fixed height of 102, which matches the height of the
            // SlipItemTemplate layout.
            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.FromHex("#EAEAEA"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                ItemTemplate = new DataTemplate(typeof(SlipItemTemplate)),
                IsGroupingEnabled = false,
                RowHeight = 102
            };

            // Each filter button only changes ordertype and reloads. RefreshItems does the
            // filtering and the style change.
            btShowRemain = new Button()
            {
                Text = "KALANLARI GÖSTER",
                Command = new Command(() =>
                {
                    ordertype = "U";
                    RefreshItems();
                })
            };

            btShowCompleted = new Button()
            {
                Text = "TAMAMLANANLARI GÖSTER",
                Command = new Command(() =>
                {
                    ordertype = "R";
                    RefreshItems();
                })
            };

            // The page opens with the remaining-lines filter selected, which matches the initial
            // ordertype value "U".
            btShowRemain.Style = entryButtonSelected;
            btShowCompleted.Style = entryButton;
            StackLayout s = new StackLayout()
            {
                BackgroundColor = Colors.HavyLightGrey,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout()
                    {
                        Orientation=StackOrientation.Horizontal,
                        Children=
                        {
                            btShowRemain,
                            btShowCompleted,
                        }
                    },
                    new StackLayout(){
                        Orientation=StackOrientation.Horizontal,
                        BackgroundColor=Color.Green,
                        Padding=new Thickness(6,6,6,6),
                        Children=
                        {
                            lblinfo
                        }
                    },

                    barcodeBar,

                   lstItems,

               }
            };
            // The indicator overlay starts hidden. It is added after the main stack, so when shown
            // it covers the page.
            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent
            };

            stackind = new StackLayout()
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 30),
                Children =
                {
                    indicator
                }
            };

            // With AbsoluteLayoutFlags.All, the bounds (1,1,1,1) are proportional, so both the
            // overlay and the content fill the whole layout.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(s, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(s, AbsoluteLayoutFlags.All);


            AbsoluteLayout alytMain = new AbsoluteLayout();
            alytMain.Children.Add(s);
            alytMain.Children.Add(stackind);

            this.Content = alytMain;

            // The toolbar button reloads the list with the current filter.
            this.ToolbarItems.Add(new ToolbarItem(name: "", icon: null, activated: () => RefreshItems())
            {
                Text = "GÜNCELLE".ToUpper(),
                Priority = global::System.Convert.ToInt32(2),
                Order = global::Xamarin.Forms.ToolbarItemOrder.Primary
            });

            // Blocking call to the REST service made while the page is being built.
            lstIncompleteReasons = AppVALVIVIO.restServiceManager.WMS_GetIncompleteReason();
            this.Title = slipInfo.SlipNo;
        }
        /// <summary>
        /// Fetches the slip lines into itemList. If the page is busy, it returns and itemList keeps
        /// its previous contents.
        /// </summary>
        async Task PopulateListAsync()
        {
            if (IsBusy)
                return;

            // After this await with ConfigureAwait(false), the rest of the method runs off the UI
            // thread, so the blocking service call below does not freeze the screen.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            itemList = AppVALVIVIO.restServiceManager.WMS_GetShippingOrderSlipRead(_oid);
        }

        /// <summary>
        /// Reloads and filters the list, then swaps the filter button styles. Errors are reported
        /// through OnNotify instead of being thrown, since this is async void.
        /// </summary>
        public async void RefreshItems()
        {
            if (_isitemsloading)
                return;

            try
            {
                _isitemsloading = true;
                UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);



                // This await has no ConfigureAwait, so the code after it resumes on the UI
                // context. That is needed for the list and style changes below.
                await PopulateListAsync();



                // ItemsSource is cleared first so the ListView rebinds when it gets the new list.
                lstItems.BeginRefresh();
                lstItems.ItemsSource = null;
                // The filtered result replaces itemList itself. For example, with lines whose
                // Remain is 2, 0 and 5, "U" keeps the 2 and 5 lines and any other value keeps only
                // the 0 line.
                if (ordertype == "U")
                {
                    btShowRemain.Style = entryButtonSelected;
                    btShowCompleted.Style = entryButton;
                    itemList = itemList.Where(o => o.Remain != 0).ToList();
                }
                else
                {
                    btShowCompleted.Style = entryButtonSelected;
                    btShowRemain.Style = entryButton;
                    itemList = itemList.Where(o => o.Remain == 0).ToList();
                }
                lstItems.ItemsSource = itemList;


                lstItems.EndRefresh();
                _isitemsloading = false;

            UserDialogs.Instance.HideLoading();


            }
            catch (Exception ex)
            {
                // The guard flag is cleared and the loading dialog hidden on failure too, so a
                // later refresh can still run.
                _isitemsloading = false;
                UserDialogs.Instance.HideLoading();

                OnNotify(new NSNotify() { Type = enumNotifyType.ERROR, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
            }
        }
        /// <summary>
        /// Lines that already have reads (Quantity2 &gt; 0) offer an action sheet to remove those
        /// reads. Other lines only have their selection cleared.
        /// </summary>
        private void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Taps during a load or while busy are ignored, and the selection is cleared so the
            // row does not stay highlighted.
            if (_isitemsloading || IsBusy)
            {
                lstItems.SelectedItem = null;
                return;
            }

            var slipdetail = e.SelectedItem;

            if (slipdetail != null)
            {
                raProductTransaction _ret = e.SelectedItem as raProductTransaction;
                if (_ret.Quantity2 > 0)
                {

                    ActionSheetConfig actionSheetConfig = new ActionSheetConfig();
                    actionSheetConfig.SetTitle(null);
                    actionSheetConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                    // Removing needs a second confirmation. Only the line's Product and SerialNo
                    // are sent to identify the read.
                    actionSheetConfig.Add("Okumayı İptal Et", async () =>
                    {
                        if (await DisplayAlert(AppLocalization.LBL_WARN, "Okuma iptal edilecek! Emin misiniz?", AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                        {
                            raProductTransaction rDel = e.SelectedItem as raProductTransaction;
                            AppVALVIVIO.restServiceManager.PushECAssingOrderReadRemove(new raProductTransaction() { Product = rDel.Product, SerialNo = rDel.SerialNo });
                            // Reloads after the remove call so the line's remaining amount is
                            // shown again.
                            RefreshItems();
                        }
                    });

                    UserDialogs.Instance.ActionSheet(actionSheetConfig);
                }
            }

            // The selection is cleared every time, so tapping the same row again raises
            // ItemSelected again.
            lstItems.SelectedItem = null;
        }



        /// <summary>
        /// Subscribes to selection here and unsubscribes in OnDisappearing, so the handler is
        /// attached once per appearance. The list is reloaded every time the page appears.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            lstItems.ItemSelected += LstItems_ItemSelected;
            RefreshItems();
            // Focus is posted to the main thread so it is applied once the page is on screen and
            // scans land in the bar.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.barcodeBar.Focus();
            });
        }

        protected override void OnDisappearing()
        {
            lstItems.ItemSelected -= LstItems_ItemSelected;
            base.OnDisappearing();
        }
        /// <summary>
        /// Hands notifications to the application, which must be an NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(data);
        }
        public void RefreshPage()
        {
        }



        /// <summary>
        /// Matches a scanned barcode to a line that still has an amount left. It then either
        /// records a read of 1, records the barcode's quantity for lines with DispatchItem "T", or
        /// opens the keypad. It rejects scans whose unit or amount does not fit. Because of the
        /// ConfigureAwait(false) below, UI work is posted to the main thread.
        /// </summary>
        async Task ProcessBarcode(string barcode)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

            {
                // The helper returns the product, the unit (ProductUnit) and the quantity (Qty)
                // taken from the barcode. A Product of -1 means it recognised no product.
                BarcodeHelperResult _ret = BarcodeHelper.ProcessBarcodeEx(barcode);
                _selectedunitoid = -1;
                _barcodeunit = -1;
                // The barcode "99" is treated as a scan of the first line's product in the current
                // list.
                if (barcode == "99")
                    _ret.Product = itemList[0].Product;
                if (_ret != null && _ret.Product != -1)
                {
                    _barcodeunit = _ret.ProductUnit;
                    _selectedproduct = -99;
                    string _serial = "";
                    bool plt = false;



                    prdname = "";
                    _selectedunitname = "";
                    double _stockbalance = 0;
                    // Only the first line with Remain > 0 for the product is used. Because of the
                    // break, _stockbalance is that one line's Remain, not a sum over lines.
                    foreach (raProductTransaction _tr in itemList)
                    {
                        if (_tr.Remain > 0 && _tr.Product == _ret.Product)
                        {
                            _stockbalance += _tr.Remain;
                            prdname = _tr.Description;
                            // plt is true when the line's DispatchItem is "T". Those lines take
                            // the barcode's own Qty instead of a read of 1 or a keypad entry.
                            plt = _tr.DispatchItem == "T" ? true : false;
                            _selectedproduct = _ret.Product;
                            _serial = _tr.SerialNo;
                            _selectedunitoid = _tr.Currency;
                            _selectedunitname = _tr.Oid;
                            break;
                        }
                    }

                    // Still -99 means no line of this product has an amount left, so the scan
                    // falls through to the no-record warning.
                    if (_selectedproduct != -99)
                    {
                        // Barcodes with a Qty of 0 or 1 on ordinary lines go here. Barcodes with a
                        // larger Qty on ordinary lines end up in the final else and are reported
                        // as not found.
                        if ((_ret.Qty == 0 || _ret.Qty == 1) && plt == false)
                        {
                            // If only one is left on the line, a single read is pushed directly
                            // without the keypad, unless the unit check below rejects it.
                            if (_stockbalance == 1 && plt == false)
                            {
                                if (_ret.ProductUnit != -1)
                                {
                                    if (_selectedunitoid != _ret.ProductUnit)
                                    {
                                        NSProductUnit r1 = AppVALVIVIO.odService.GetProductUnit(_selectedunitoid);
                                        NSProductUnit r2 = AppVALVIVIO.odService.GetProductUnit(_ret.ProductUnit);
                                        // The scan is rejected when the line's unit has a
                                        // Denominator no larger than the scanned unit's. For
                                        // example, a line unit with Denominator 1 and a barcode
                                        // unit with Denominator 6 gives 1 <= 6, so the user is
                                        // asked to scan the line's unit.
                                        if (r1.Denominator <= r2.Denominator)
                                        {
                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                this.barcodeBar.Focus();
                                            });
                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                DependencyService.Get<IAudio>().PlayAudioError();

                                                DisplayAlert("UYARI", "Lütfen " + _selectedunitname + " birim barkodu okutunuz!", "KAPAT");
                                            });
                                            // Returns early, so nothing is pushed. Focus and the
                                            // error alert are already posted to the main thread.
                                            return;
                                        }

                                    }
                                }



                                DependencyService.Get<IAudio>().PlayAudio();
                                // Records one read for the matched line's serial. The label update
                                // and reload are posted to the main thread because this code may
                                // run off it.
                                AppVALVIVIO.restServiceManager.PushECAssingOrderRead(new raProductTransaction() { Product = _selectedproduct, Quantity = 1, SerialNo = _serial });
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    lblinfo.Text = prdname + "/1" + _selectedunitname + " eklendi.";
                                    this.RefreshItems();
                                });
                            }
                            else
                            {
                                // If more than one is left, or the amount is not exactly 1, the
                                // keypad is opened. First, one barcode unit is converted into the
                                // line's unit and compared with what is left.
                                if (_barcodeunit != -1)
                                {
                                    if (_selectedunitoid != _barcodeunit)
                                    {
                                        NSProductUnit r1 = AppVALVIVIO.odService.GetProductUnit(_selectedunitoid);
                                        NSProductUnit r2 = AppVALVIVIO.odService.GetProductUnit(_barcodeunit);
                                        if (r1.Denominator != r2.Denominator)
                                        {
                                            if (r2.Denominator > r1.Denominator)
                                            {
                                                // Worked example: line unit (Numerator 1,
                                                // Denominator 1), barcode unit (1, 6). Then
                                                // 1*6/1*1/1 = 6. With 4 left, 6 > 4 rejects the
                                                // scan. With 10 left, the keypad opens.
                                                if (1d * r2.Denominator / r2.Numerator * r1.Numerator / r1.Denominator > _stockbalance)
                                                {
                                                    Device.BeginInvokeOnMainThread(() =>
                                                    {
                                                        this.barcodeBar.Focus();
                                                    });
                                                    Device.BeginInvokeOnMainThread(() =>
                                                    {

                                                        DependencyService.Get<IAudio>().PlayAudioError();

                                                        DisplayAlert("UYARI", "Lütfen " + _selectedunitname + " birim barkodu okutunuz!", "KAPAT");
                                                    });
                                                    return;
                                                }
                                            }
                                        }

                                    }
                                }

                                DependencyService.Get<IAudio>().PlayAudio();
                                // No read is pushed here. The keypad dismiss handler pushes the
                                // amount that was entered.
                                Device.BeginInvokeOnMainThread(() => BtQuantity_Clicked(null, null));
                            }
                        }
                        else if (plt == true)
                        {
                            // Every line of this product with an amount left is checked against a
                            // 15% over-read limit before the barcode's Qty is pushed.
                            foreach (raProductTransaction _tr in itemList)
                            {

                                if (_tr.Remain > 0 && _tr.Product == _ret.Product)
                                {
                                    // Worked example: Quantity 20 gives 20*15/100 + 20 = 23. If 19
                                    // has already been read (Quantity2), a scan with Qty 5 gives
                                    // 24 > 23 and is rejected.
                                    double maxpt = (_tr.Quantity * 15 / 100) + _tr.Quantity;
                                    if (_ret.Qty + _tr.Quantity2 > maxpt)
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            this.barcodeBar.Focus();
                                        });
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            DependencyService.Get<IAudio>().PlayAudioError();

                                            DisplayAlert("UYARI!!!", string.Format("{0} Fazla okuma yapıyorsunuz!", _tr.Description), "KAPAT");
                                        });
                                        return;
                                    }
                                }
                            }
                            DependencyService.Get<IAudio>().PlayAudio();

                            // The whole barcode Qty is pushed against the first matching line's
                            // serial, not spread over several lines.
                            AppVALVIVIO.restServiceManager.PushECAssingOrderRead(new raProductTransaction() { Product = _selectedproduct, Quantity = _ret.Qty, SerialNo = _serial });
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                lblinfo.Text = prdname + "/" + _ret.Qty.ToString() + _selectedunitname + " eklendi.";
                                this.RefreshItems();
                            });
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                this.RefreshItems();
                            });
                        }
                        else
                        {
                            // Reached when an ordinary line gets a barcode with a Qty larger than
                            // 1. It is reported the same way as an unknown barcode.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                this.barcodeBar.Focus();
                            });
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DependencyService.Get<IAudio>().PlayAudioError();

                                DisplayAlert("UYARI!!!", string.Format("{0}, {1}", barcode, AppLocalization.WARN_NORECORDFOUNDED), "KAPAT");
                            });
                        }
                    }
                    else
                    {
                        // No line of the scanned product has an amount left in the current list.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.barcodeBar.Focus();
                        });
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DependencyService.Get<IAudio>().PlayAudioError();

                            DisplayAlert("UYARI", string.Format("{0}, {1}", barcode, AppLocalization.WARN_NORECORDFOUNDED), "KAPAT");
                        });
                    }
                }
                else
                {
                    // The barcode helper returned no result or no product.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.barcodeBar.Focus();
                    });
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DependencyService.Get<IAudio>().PlayAudioError();

                        DisplayAlert("UYARI", string.Format("{0}, {1}", barcode, AppLocalization.WARN_NORECORDFOUNDED), "KAPAT");
                    });
                }

            }

            // Focus is posted back to the barcode bar after every path that does not return early,
            // so the next scan can be entered.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.barcodeBar.Focus();
            });
        }
        public ActivityIndicator indicator;
        public StackLayout stackind;

        ListView lstItems;

        pgWMSECOrderReadSlideMenu slideMenuView;


        Button btShowRemain;
        Button btShowCompleted;
        Style entryButton;
        Style entryButtonSelected;


        /// <summary>
        /// Opens the quantity keypad. Its message shows the product's description, the total left
        /// over all its lines, and the unit text.
        /// </summary>
        private void BtQuantity_Clicked(object sender, EventArgs e)
        {

            if (keypadq == null)
            {
                keypadq = new ppKeypadWithText(enumKeypadType.Quantity, "");
                keypadq.OnDismiss += Keypadq_OnDismiss;
            }

            // This sums Remain over every line of the product, unlike the first-match amount used
            // in ProcessBarcode. For example, lines with 3 and 5 left show 8.
            double stockbalance = 0;
            foreach (raProductTransaction _tr in itemList)
            {
                if (_tr.Product == _selectedproduct)
                {
                    stockbalance += _tr.Remain;
                }
            }
            string prdnameplt = "";
            foreach (raProductTransaction _tr in itemList)
            {
                if (_tr.Product == _selectedproduct)
                {
                    prdnameplt = _tr.Description + " / " + stockbalance.ToString() + _tr.Oid;
                    break;
                }
            }

            keypadq.SetLblMsg(prdnameplt);

            // isClosing and the keypad type are reset each time, because the same popup instance
            // is reused between scans.
            keypadq.isClosing = false;
            keypadq.ChangeType(enumKeypadType.Quantity);
            try
            {
                // Any popups already open are closed before the keypad is pushed. Both calls are
                // started without being awaited.
                PopupNavigation.Instance.PopAllAsync(true);
            }
            catch
            {
            }
            try
            {
                PopupNavigation.Instance.PushAsync(keypadq, true);
            }
            catch
            {
            }

        }
        /// <summary>
        /// Runs when the keypad closes. It converts the entered amount to the line's unit if the
        /// barcode unit differs, checks it against the total left, and spreads it over the
        /// product's lines in list order.
        /// </summary>
        private void Keypadq_OnDismiss(object sender, KeypadDismissEvent e)
        {

            try
            {
                // Summed again from itemList, since a refresh may have changed it since the keypad
                // opened.
                double stockbalance = 0;

                foreach (raProductTransaction _tr in itemList)
                {
                    if (_tr.Product == _selectedproduct)
                    {
                        stockbalance += _tr.Remain;
                    }
                }
                double _qmik = keypadq.value;
                if (_barcodeunit != -1)
                {
                    if (_selectedunitoid != _barcodeunit)
                    {
                        NSProductUnit r1 = AppVALVIVIO.odService.GetProductUnit(_selectedunitoid);
                        NSProductUnit r2 = AppVALVIVIO.odService.GetProductUnit(_barcodeunit);
                        if (r1.Denominator != r2.Denominator)
                        {
                            if (r2.Denominator > r1.Denominator)
                            {

                                // Conversion only runs when the barcode unit has the larger
                                // Denominator. Worked example: entering 2 with barcode unit (1, 6)
                                // and line unit (1, 1) gives 2*6/1 = 12, then 12*1/1 = 12.
                                double stc = _qmik * r2.Denominator / r2.Numerator;
                                _qmik = stc * r1.Numerator / r1.Denominator;
                            }
                        }

                    }


                }
                // An amount larger than the total left is refused with an error sound and alert,
                // and nothing is pushed.
                if (stockbalance >= _qmik)
                {
                    double _addq = _qmik;
                    // Fills lines in order until the amount runs out. Worked example: lines with 3
                    // and 5 left, amount 6. The first line gets 3, leaving 3. The second line (5 >
                    // 3) gets 3, leaving 0, so the loop stops after two pushes.
                    foreach (raProductTransaction _tr in itemList)
                    {
                        if (_tr.Product == _selectedproduct)
                        {
                            double qty2set = 0;
                            if (_tr.Remain > _addq)
                            {
                                qty2set = _addq;
                                _addq = 0;
                            }
                            else
                            {
                                qty2set = _tr.Remain;
                                _addq = _addq - qty2set;
                            }
                            // A line with nothing left gives qty2set 0, so nothing is pushed for
                            // it.
                            if (qty2set > 0)
                                AppVALVIVIO.restServiceManager.PushECAssingOrderRead(new raProductTransaction() { Product = _tr.Product, Quantity = qty2set, SerialNo = _tr.SerialNo });

                            if (_addq == 0)
                                break;
                        }
                    }
                    // The label and list updates are posted to the main thread. The amount shown
                    // is the converted one, in the line's unit.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblinfo.Text = prdname + "/" + _qmik.ToString() + _selectedunitname + " eklendi.";
                        this.RefreshItems();
                    });



                    // Closes the keypad popup once the reads have been sent.
                    PopupNavigation.Instance.PopAllAsync(true);
                    this.RefreshItems();

                }
                else
                {
                    // Too much was entered. The keypad is not closed by this branch.
                    DependencyService.Get<IAudio>().PlayAudioError();
                    DisplayAlert("UYARI", "Fazla giriş yapıyorsunuz!", "KAPAT");

                }
            }
            catch (Exception es)
            {

                (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.ERROR, Data = es.Message });
            }

            // Focus returns to the barcode bar whether the entry was accepted, refused or failed.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.barcodeBar.Focus();
            });
        }
        void elv()
        {
            this.barcodeBar.Focus();
        }
    }
}

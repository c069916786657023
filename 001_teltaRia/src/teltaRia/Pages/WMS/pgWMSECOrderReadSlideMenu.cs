/*
 * Shows one product transaction of an order-reading page in a right-to-left slide-out panel, where
 * the user confirms a read quantity by typing a barcode, scanning one with the camera, or using a
 * keypad. The page calls BeforeShow on the slide menu. That call passes the transaction to the
 * detail view's SetBindingContext, puts the view in as the panel content and focuses the barcode
 * entry. Every barcode goes through ProcessBarcode. A match on the shown product either posts its
 * quantity at once or opens a keypad, whose dismiss handler posts the typed amount if it does not
 * exceed the remaining quantity. After a post the panel hides and the page reloads its items; the
 * handlers all share the current transaction held in pd.
 */
using System;
using System.Threading.Tasks;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Rg.Plugins.Popup.Services;
using SlideOverKit;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace teltaRia.Pages.WMS
{
    /// <summary>
    /// Slide-out container that reuses a single detail view for every transaction it shows.
    /// </summary>
    public class pgWMSECOrderReadSlideMenu : SlideMenuView
    {
        public SlipItemSlideType slideContentType;
        pgWMSECOrderReadtemDetail itemDetailView;
        pgWMSECOrderRead itemPage;
        teltaRia.Core.Objects.raProductTransaction ptransaction;

        /// <summary>
        /// Only the Detail type reports the detail view's busy flag; any other type returns false.
        /// </summary>
        public Boolean IsBusy(SlipItemSlideType type)
        {
            switch (type)
            {
                case SlipItemSlideType.Detail: return itemDetailView.IsBusy;
            }
            return false;
        }
        /// <summary>
        /// The panel width is fixed from the main page width at construction: a 400-wide main page
        /// gives 400 * 70 / 100 = 280. Application.Current.MainPage must already be set when this
        /// runs.
        /// </summary>
        public pgWMSECOrderReadSlideMenu(pgWMSECOrderRead page)
        {
            itemPage = page;
            var mainpage = Xamarin.Forms.Application.Current.MainPage;
            this.IsFullScreen = true;
            this.WidthRequest = mainpage.Width * 70 / 100;
            this.MenuOrientations = MenuOrientation.RightToLeft;
            this.BackgroundColor = Color.White;
            // The integer overload takes 0-255 channels, so an alpha of 90 dims the content behind
            // the open panel to about 35% black.
            this.BackgroundViewColor = Color.FromRgba(0, 0, 0, 90);
            // Built once here and reused by every BeforeShow, so the view's state persists between
            // openings.
            itemDetailView = new pgWMSECOrderReadtemDetail(page);
        }
        public void BeforeHide()
        {
        }

        /// <summary>
        /// The binding context is set before the view becomes the content, and AfterOpen runs last
        /// so the barcode entry takes focus once the view is shown.
        /// </summary>
        public void BeforeShow(teltaRia.Core.Objects.raProductTransaction pd)
        {
            ptransaction = pd;
            itemDetailView.SetBindingContext(pd);
            this.Content = itemDetailView;
            itemDetailView.AfterOpen();
        }
    }

    /// <summary>
    /// Detail panel for one transaction. It holds the barcode input, the camera scan page, the
    /// quantity keypad and the incomplete-reason picker, and pushes confirmed quantities through
    /// the rest service manager.
    /// </summary>
    public class pgWMSECOrderReadtemDetail : ContentView
    {
        #region Scan

        /// <summary>
        /// Created once in the constructor. The camera button pushes it, and its scan-result
        /// handler pops it again.
        /// </summary>
        public ZXingScannerPage scanPage;
        #endregion

        /// <summary>
        /// Stops SetBindingContext from running again while a rebind is already in progress.
        /// </summary>
        bool _isbusy;
        teltaRia.Core.Objects.raProductTransaction pd;
        Button btQuantity;
        Entry edtQuantiy;


        Picker btnReason;
        pgWMSECOrderRead pageSlipItems;
        ppKeypad keypadq;

        public bool IsBusy { get { return _isbusy; } set { _isbusy = value; } }

        public StackLayout stackind;
        public ActivityIndicator indicator;

        private Button btCamBarcode;
        private Entry edtBarcode;

        /// <summary>
        /// While a rebind is running, a second call returns at once and leaves pd unchanged. Any
        /// exception is shown as a toast and not rethrown, so the overlay is always hidden and the
        /// busy flag cleared at the end.
        /// </summary>
        public void SetBindingContext(teltaRia.Core.Objects.raProductTransaction productTransaction)
        {
            if (_isbusy) return;
            _isbusy = true;
            stackind.IsVisible = true;
            indicator.IsRunning = true;
            try
            {
                pd = productTransaction;
                edtBarcode.Focus();
                this.BindingContext = pd;
            }
            catch (Exception ex) { (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Toast, Data = ex.Message }); }
            stackind.IsVisible = false;
            indicator.IsRunning = false;
            edtBarcode.Focus();
            _isbusy = false;
        }

        public void AfterOpen()
        {
            edtBarcode.Focus();
        }
        public pgWMSECOrderReadtemDetail(pgWMSECOrderRead slipItemsPage)
        {
            pageSlipItems = slipItemsPage;
            var _titlestyle = new Xamarin.Forms.Style(typeof(StackLayout))
            {
                Setters =
                {
                    new Setter { Property = StackLayout.OrientationProperty, Value = StackOrientation.Vertical },
                    new Setter { Property = StackLayout.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = StackLayout.SpacingProperty, Value = 0 },
                }
            };
            var _labelstyle = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter {Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand},
                    new Setter {Property = Label.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand},
                    new Setter { Property = Label.TextColorProperty, Value = Colors.MediumGrey },
                    new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.End },
                    new Setter { Property = Label.MarginProperty, Value = new Thickness(0,0,0,0) },
                }
            };
            var _labelstyle2 = new Style(typeof(Label));
            _labelstyle2.Setters.Add(new Setter { Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand });
            _labelstyle2.Setters.Add(new Setter { Property = Label.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand });
            Style _buttonstyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.Transparent  },
                    new Setter { Property = StackLayout.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = StackLayout.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.BorderWidthProperty, Value = 0 },
                    new Setter { Property = Button.BorderColorProperty, Value = Color.White },
                }
            };

            // Opens the scanner on the owning page's navigation stack, not on this view's own
            // stack.
            btCamBarcode = new Button()
            {
                Text = "Kameradan Oku",
                Command = new Xamarin.Forms.Command(async () => await pageSlipItems.Navigation.PushAsync(scanPage))
            };

            // With a numeric keyboard, barcodes are typed or entered by a hardware scanner as
            // digits.
            edtBarcode = new Entry() { HorizontalOptions = LayoutOptions.FillAndExpand, Placeholder = "Barkod Okutun...", Keyboard = Keyboard.Numeric };

            Label txtDescription = new Label
            {
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#696969")
            };

            // The quantity entry and button sit in the same grid cell, and the transparent button
            // is drawn over the entry.
            edtQuantiy = new Entry() { WidthRequest = 75, Keyboard = Keyboard.Numeric };
            btQuantity = new Button() { WidthRequest = 75, Style = _buttonstyle };
            // Since the button starts disabled, taps do not open the keypad. ProcessBarcode calls
            // BtQuantity_Clicked directly when it needs one.
            btQuantity.IsEnabled = false;
            btQuantity.Clicked += BtQuantity_Clicked;
            var stackquantity = new Grid() { Padding = new Thickness(0, 0, 0, 0), WidthRequest = 75, };
            stackquantity.Children.Add(edtQuantiy);
            stackquantity.Children.Add(btQuantity);

            // Pressing Enter in the barcode entry, or a scanner that sends Enter, runs the same
            // processing as a camera scan.
            edtBarcode.Completed += doEnter;

            btnReason = new Picker() { Style = Styles.PickerStyle, HorizontalOptions = LayoutOptions.FillAndExpand, MinimumWidthRequest = 50 };
            txtDescription.SetBinding(Label.TextProperty, new Binding("Description"));
            // Bound to the transaction's Quantity, so the field shows whatever value is on the
            // bound object.
            edtQuantiy.SetBinding(Entry.TextProperty, "Quantity");
            // The reason list reference is taken from the page once, at construction.
            btnReason.ItemsSource = pageSlipItems.lstIncompleteReasons;
            // Two-way selection binding: choosing a reason writes ReasonS on the bound
            // transaction.
            btnReason.SetBinding(Picker.SelectedItemProperty, new Binding("ReasonS"));
            btnReason.ItemDisplayBinding = new Binding("Name");
            btnReason.SelectedIndexChanged += BtnReason_SelectedIndexChanged;

            indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
            };

            stackind = new StackLayout()
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 60),
                Children =
                {
                    indicator
                }
            };
            var stackmain = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Padding = new Thickness(10, 4, 2, 0),
                        Spacing = 0,
                        Children =
                        {
                            new StackLayout()
                            {
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                Orientation = Xamarin.Forms.StackOrientation.Vertical,
                                Spacing = 0,
                                Children = { txtDescription},
                            }
                        }
                    },

                    new BoxView { BackgroundColor = Color.FromHex("#EAEAEA"), HeightRequest = 1 },
                    new ScrollView()
                    {
                        Content = new StackLayout
                        {
                            Padding = new Thickness(10, 4, 8, 10),
                            Orientation = StackOrientation.Vertical,
                            Spacing = 0,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                edtBarcode,
                                btCamBarcode,
                                new StackLayout()
                                {
                                    
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions= LayoutOptions.Center,
                                    
                                    Spacing = 10,
                                    Children = {
                                      stackquantity,
                                      new Label(){ Text = "X", VerticalTextAlignment = TextAlignment.Center }
                                    }
                                },
                                new BoxView { BackgroundColor = Color.FromHex("#EAEAEA"), HeightRequest = 1 },
                                new Label() { Text = "Sipariş satırının kalanını iptal etmek isterseniz sebep seçiniz?", VerticalTextAlignment = TextAlignment.Center },
                                new StackLayout
                                {
                                    Style = _titlestyle,
                                    Children =
                                        {
                                            new Label { Text = AppLocalization.LBL_REASON, Style = _labelstyle},
                                            btnReason
                                        }
                                }
                            }
                        }
                    }
                }
            };

            // Both layers fill the AbsoluteLayout proportionally. stackind is added after
            // stackmain, so it is drawn on top and covers the form while busy.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stackmain, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackmain, AbsoluteLayoutFlags.All);

            var absLayout = new AbsoluteLayout();
            absLayout.Children.Add(stackmain);
            absLayout.Children.Add(stackind);
            Content = absLayout;

            // TryHarder asks ZXing to spend more effort per frame, and autofocus stays on.
            MobileBarcodeScanningOptions op = new MobileBarcodeScanningOptions();
            op.DisableAutofocus = false;
            op.TryHarder = true;
            scanPage = new ZXingScannerPage(op);
            // Scanning stops before the result is handled so one code is not read twice. The text
            // is copied, then the pop and the processing are queued on the main thread in that
            // order.
            scanPage.OnScanResult += async (result) =>
            {
                scanPage.IsScanning = false;
                string rs = result.Text;
                Device.BeginInvokeOnMainThread(() =>
                {
                    Navigation.PopAsync();
                });
                Device.BeginInvokeOnMainThread(async () => await ProcessBarcode(rs));
            };
        }

        void BtnReason_SelectedIndexChanged(object sender, EventArgs e)
        {
            var rp = pd.ReasonS;
        }

        /// <summary>
        /// The keypad popup is created lazily and its dismiss handler is subscribed only once, so
        /// reopening it never adds duplicate handlers. Open popups are cleared before the keypad is
        /// pushed. Neither call is awaited, so the try blocks only catch exceptions thrown
        /// synchronously.
        /// </summary>
        void BtQuantity_Clicked(object sender, EventArgs e)
        {
            if (keypadq == null)
            {
                keypadq = new ppKeypad(enumKeypadType.Quantity);
                keypadq.OnDismiss += Keypadq_OnDismiss;
            }
            keypadq.isClosing = false;
            keypadq.ChangeType(enumKeypadType.Quantity);
            try
            {
                PopupNavigation.Instance.PopAllAsync();
            }
            catch { }
            try
            {
                PopupNavigation.Instance.PushAsync(keypadq);
            }
            catch { }
        }

        /// <summary>
        /// Posts the typed quantity only when it does not exceed pd.Remain. With Remain 5, typing 3
        /// posts 3 for pd's product and serial number, closes the popups, hides the panel and
        /// refreshes the page. Typing 7 shows an alert and posts nothing. Failures become a toast.
        /// </summary>
        void Keypadq_OnDismiss(object sender, KeypadDismissEvent e)
        {
            try
            {
                var gelen = keypadq.value;
                if (pd.Remain >= gelen)
                {
                    AppVALVIVIO.restServiceManager.PushECAssingOrderRead(new teltaRia.Core.Objects.raProductTransaction(){ Product = pd.Product, Quantity = keypadq.value, SerialNo = pd.SerialNo});
                    PopupNavigation.Instance.PopAllAsync();
                    pageSlipItems.SlideMenu.HideWithoutAnimations();
                    pageSlipItems.RefreshItems();
                }
                else
                {
                    pageSlipItems.DisplayAlert("UYARI", "Fazla giriş yapıyorsunuz!", "KAPAT");
                }
            }
            catch (Exception ex) { (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Toast, Data = ex.Message }); }
        }

        /// <summary>
        /// Waits 100 ms, parses the text with BarcodeHelper.ProcessBarcodeEx and clears the entry
        /// on the main thread. A result only counts when its product equals the shown transaction's
        /// product. A quantity above 1 is posted directly, and a quantity of 1 or less opens the
        /// keypad so the user types the amount. Any other result shows a "not found" warning.
        /// </summary>
        private async Task ProcessBarcode(String barcode)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100));
            var syspro1qr = BarcodeHelper.ProcessBarcodeEx(barcode);
            Device.BeginInvokeOnMainThread(() =>
            {
                edtBarcode.Text = "";
            });

            // The literal "99" forces the parsed result to the current product with quantity 1, so
            // it always falls through to the keypad path below.
            if (barcode == "99")
            {
                syspro1qr.Product = pd.Product;
                syspro1qr.Qty = 1;
            }
            if (syspro1qr != null && syspro1qr.Product == pd.Product)
            {
                // A code carrying 12 is posted as 12 with no keypad and no check against the
                // remaining quantity. A code carrying 1 opens the keypad.
                if (syspro1qr.Qty > 1)
                {
                    try
                    {
                        AppVALVIVIO.restServiceManager.PushECAssingOrderRead(new teltaRia.Core.Objects.raProductTransaction() { Product = pd.Product, Quantity = syspro1qr.Qty, SerialNo = pd.SerialNo });
                        pageSlipItems.SlideMenu.HideWithoutAnimations();
                        pageSlipItems.RefreshItems();
                    }
                    catch (Exception ex) { (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Toast, Data = ex.Message }); }
                }
                else
                {
                    BtQuantity_Clicked(btQuantity, null);
                }
            }
            else
            {
                // The warning starts with the raw barcode text followed by the localized not-found
                // message.
                pageSlipItems.OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = String.Format("{0}, {1}", barcode, AppLocalization.WARN_NORECORDFOUNDED) });
                return;
            }
        }

        /// <summary>
        /// Event handler for the entry's Completed event, so it is async void. Empty input is
        /// ignored, and otherwise the current entry text is processed.
        /// </summary>
        public async void doEnter(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(edtBarcode.Text))
                return;
            await ProcessBarcode(edtBarcode.Text);
        }
    }
}

/*
 * Runs a warehouse loading screen: scanned barcodes are checked against the selected shipping
 * order and posted as loaded quantities. ConstructUI builds the layout. Each time the page
 * appears, OnAppearing wires the barcode entry's Completed event and reads the current order from
 * application properties. Every completed scan runs ProcessBarcode under a one-slot semaphore.
 * ProcessBarcode parses the code, fetches the order line's quantities, scales the scanned amount
 * by the unit ratio, and then either posts it or reports an overrun. A scan with no quantity can
 * open a keypad instead, and Keypad_OnDismiss finishes the post using the _ret and _info fields
 * left by that scan.
 */
using System;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Xamarin.Forms;

namespace teltaRia.Pages.WMS
{
    class pgWMSShippingLoad : mobileNSCoreLib.Paging.NSPage
    {
        private Button btnShipOrderSlips;
        private Entry edBarcode;

        private Label lblinfo;
        private Label lblinfo2;
        private Label lblinfo3;
        private Button btnShippingList;

        private Popups.ppKeypad keypad;

        /// <summary>
        /// Order line returned for the last scanned product. Both ProcessBarcode and
        /// Keypad_OnDismiss treat Quantity minus Quantity2 as the amount still allowed to load.
        /// </summary>
        private raProductTransaction _info;
        /// <summary>
        /// Parsed result of the last scan. Keypad_OnDismiss reads its Product and SerialNo, so it
        /// still reflects the scan that opened the keypad unless another scan has run since.
        /// </summary>
        private BarcodeHelperResult _ret;
        /// <summary>
        /// True only while OnAppearing copies the order properties, so a copy already in progress
        /// is not started again.
        /// </summary>
        private bool _isordersync = false;

        /// <summary>
        /// Last scanned text, kept so the keypad's overrun notification can still name the barcode
        /// after ProcessBarcode has returned.
        /// </summary>
        private string xbarcode;
        /// <summary>
        /// Initial and maximum count of one lets only one ProcessBarcode run at a time. A scan
        /// completed while another is being handled waits at WaitAsync instead of overwriting _ret
        /// and _info midway.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _barcodeLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Read from the WMS_ORDEROID property in OnAppearing and sent with every item lookup and
        /// load post. Until that property is read, it is null.
        /// </summary>
        private string SalesOrderOid;
        private string OrderSlipID;

        public override void ConstructUI()
        {
            base.Title = Resx.AppLocalization.LBL_PROCESSDISPATCHORDER;
            base.Icon = null;

            btnShipOrderSlips = new Button
            {
                Style = Styles.ButtonEntryStyle,
                Text = "...",

                Command = new Command(async () =>
                {
                    // When this page appears again, OnAppearing reloads the order id and number
                    // from application properties and shows the number on this button.
                    await Navigation.PushAsync(new pgWMSOrderList(-1, 80), false);
                })
            };


            btnShippingList = new Button
            {
                Text = Resx.AppLocalization.LBL_REFERALLIST.ToUpper(),
                Style=Styles.ButtonStyleThemeGreen,
                Command = new Command(async () =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Disabled before the report page is pushed so repeated taps cannot push
                        // it twice. OnAppearing enables it again when the page reappears.
                        btnShippingList.IsEnabled = false;

                    });
                    await Navigation.PushAsync(new pgReportView(enumReport.ShippingItem));
                })
            };

            lblinfo = new Label
            {
                Text = "",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold
            };

            lblinfo2 = new Label
            {
                Text = "",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold
            };

            lblinfo3 = new Label
            {
                Text = "",
                HorizontalOptions = LayoutOptions.Start,
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold
            };

            // One keypad instance is reused for every scan. ProcessBarcode resets its closing flag
            // and type and attaches a dismiss handler each time it opens it.
            keypad = new Popups.ppKeypad(Popups.enumKeypadType.Quantity);

            edBarcode = new Entry();

            Content = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = new StackLayout
                {
                    Margin = new Thickness(8, 10, 8, 10),
                    Children =
                    {
                        //order slips
                        new Frame
                        {
                            BorderColor = Colors.OutLineColor,
                            HasShadow = Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding = new Thickness(8, 8, 8, 8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        IsVisible = true,
                                        Children =
                                        {
                                            new Label { Text = "Sevk Emri", TextColor = Colors.MediumGrey },
                                            btnShipOrderSlips,
                                        }
                                    }
                                }
                            }
                        },

                        //barcode
                        new Frame
                        {
                            BorderColor = Colors.OutLineColor,
                            HasShadow = Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding = new Thickness(8, 8, 8, 8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label { Text = "Barkod", TextColor = Colors.MediumGrey },
                                            edBarcode,
                                        }
                                    }
                                }
                            }
                        },

                        //infos
                        new Frame
                        {
                            Margin = new Thickness(10, 6, 10, 6),
                            BorderColor = Colors.OutLineColor,
                            HasShadow = Styles.HasCardGroupShadow,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            BackgroundColor = Color.FromHex("#81C784"),
                            Content = new StackLayout
                            {
                                Padding = new Thickness(8, 8, 8, 8),
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.FromHex("#81C784"),
                                Spacing = 20,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions= LayoutOptions.FillAndExpand,
                                        Children=
                                        {
                                            lblinfo, lblinfo2, lblinfo3,
                                        }
                                    }
                                }
                            }
                        },

                        btnShippingList,
                    }
                }
            };


            base.ConstructUI();
        }

        /// <summary>
        /// Completes a keypad-entered load. The typed value is scaled by the unit of the product
        /// object that ProcessBarcode stored in selectedObject, checked against the remaining
        /// quantity, and posted with the product and serial number from _ret.
        /// </summary>
        private void Keypad_OnDismiss(object sender, Popups.KeypadDismissEvent e)
        {
            // Detaching first means each subscription handles exactly one dismissal;
            // ProcessBarcode adds a fresh one every time it opens the keypad.
            keypad.OnDismiss -= Keypad_OnDismiss;
            var _x = keypad.value;
            var _itf = keypad.selectedObject as NSProductTransaction;

            // Same scaling as the scan path: 3 entered with Denominator 12 and Numerator 1 gives 3
            // * 12 / 1 = 36.
            _x = _x * _itf.Unit.Denominator / _itf.Unit.Numerator;

            // Posting happens only when the scaled amount fits in what remains. For example,
            // Quantity 10 and Quantity2 7 leave 3, so 3 is posted and 4 is rejected.
            if (_info.Quantity - _info.Quantity2 >= _x)
            {
                var _r = AppVALVIVIO.restServiceManager.WMS_PostShippingOrderLoad(new raProductTransaction { Product = _ret.Product, Quantity = _x, SerialNo = _ret.SerialNo, Oid = SalesOrderOid });

                Device.BeginInvokeOnMainThread(() =>
                {
                    lblinfo.Text = _itf.Code + "," + _itf.Name;
                    // The format groups thousands and keeps two to three decimals with
                    // current-culture separators. In an English culture, 1234.5 shows as 1,234.50
                    // and 1.2345 as 1.235.
                    lblinfo2.Text = "T.Planlanan = " + string.Format("{0:#,##0.00#}", _info.Quantity);
                    // Shows the earlier count plus this load, computed locally rather than re-read
                    // from the service.
                    lblinfo3.Text = "T.Okunan = " + string.Format("{0:#,##0.00#}", (_info.Quantity2 + _x));
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblinfo.Text = _itf.Code + "," + _itf.Name + " Miktar Aşıldı";
                    lblinfo2.Text = "T.Planlanan = " + string.Format("{0:#,##0.00#}", _info.Quantity);
                    lblinfo3.Text = "T.Okunan = " + string.Format("{0:#,##0.00#}", _info.Quantity2);
                });
                // Rejected amounts are not posted. The message uses xbarcode because the scan's
                // own barcode argument is no longer available here.
                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = string.Format("{0}, {1}", xbarcode, "Miktar aşıldı!") });
            }

        }

        public void RefreshItems()
        {
        }
        private async System.Threading.Tasks.Task ProcessBarcode(string barcode)
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // every label and entry update below goes through Device.BeginInvokeOnMainThread.
            await _barcodeLock.WaitAsync().ConfigureAwait(false);
            try
            {
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            Device.BeginInvokeOnMainThread(() =>
            {
                lblinfo.Text = null;
                lblinfo2.Text = null;
                lblinfo3.Text = null;
            });
            xbarcode = barcode;

            // A null result skips every lookup and ends in the records-not-found notification.
            _ret = BarcodeHelper.ProcessBarcode(barcode);

            if (_ret != null)
            {
                _info = AppVALVIVIO.restServiceManager.WMS_GetOrderSlipItemInfo(_ret.Product, SalesOrderOid);
                // A Product of -1 on the returned line is handled as the scanned product having no
                // line on this order, so nothing is posted.
                if (_info.Product == -1)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblinfo.Text = "Sevk kalemlerinde bulunamadı!";
                        lblinfo2.Text = null;
                        lblinfo3.Text = null;
                    });

                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = string.Format("{0}, {1}", barcode, "Sevk kalemlerinde bulunamadı!") });
                }
                else
                {
                    // The returned product object supplies the unit list, the chosen unit, and the
                    // code and name shown in the labels.
                    var _output = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);

                    double _loadedQty = 0;
                    // A scan without a positive quantity counts as one before scaling.
                    if (_ret.Qty > 0)
                    {
                        _loadedQty = _ret.Qty;

                    }
                    else
                    {
                        _loadedQty = 1;
                    }

                    // -1 means the barcode named no unit, so the product's current Unit stays in
                    // use.
                    if (_ret.ProductUnit != -1)
                    {
                        _output.Unit = _output.Units.Find(x => x.OID == _ret.ProductUnit);
                    }

                    // Scales by the unit ratio. A scanned Qty of 2 with Denominator 12 and
                    // Numerator 1 becomes 2 * 12 / 1 = 24, while a unit with both values 1 leaves
                    // it unchanged.
                    _loadedQty = _loadedQty * _output.Unit.Denominator / _output.Unit.Numerator;


                    bool _iskeypad = false;
                    // The keypad opens only for scans with a Qty of zero, and only when parameter
                    // P1096 is on. In that case the amount computed above is not used, and the
                    // post waits for Keypad_OnDismiss.
                    if (_ret.Qty == 0 && ParamHelper.GetBoolParameterValue("P1096"))
                    {
                        _iskeypad = true;

                        keypad.selectedObject = _output;
                        keypad.isClosing = false;
                        keypad.ChangeType(Popups.enumKeypadType.Quantity);
                        keypad.OnDismiss += Keypad_OnDismiss;
                        // Any open popups are closed before the keypad is pushed, and failures of
                        // either call are swallowed. PushAsync does not wait for the user's entry,
                        // so this method clears the entry and releases the lock before
                        // Keypad_OnDismiss runs.
                        try
                        {
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
                        }
                        catch { }
                        try
                        {
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(keypad, true);
                        }
                        catch { }
                    }

                    if (!_iskeypad)
                    {
                        // Same rule as Keypad_OnDismiss: the load must not exceed Quantity minus
                        // Quantity2.
                        if (_info.Quantity - _info.Quantity2 >= _loadedQty)
                        {
                            var _r = AppVALVIVIO.restServiceManager.WMS_PostShippingOrderLoad(new raProductTransaction { Product = _ret.Product, Quantity = _loadedQty, SerialNo = _ret.SerialNo, Oid = SalesOrderOid });

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                lblinfo.Text = _output.Code + "," + _output.Name;
                                lblinfo2.Text = "T.Planlanan = " + string.Format("{0:#,##0.00#}", _info.Quantity);
                                lblinfo3.Text = "T.Okunan = " + string.Format("{0:#,##0.00#}", (_info.Quantity2 + _loadedQty));
                            });
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                lblinfo.Text = _output.Code + "," + _output.Name + " Miktar Aşıldı";
                                lblinfo2.Text = "T.Planlanan = " + string.Format("{0:#,##0.00#}", _info.Quantity);
                                lblinfo3.Text = "T.Okunan = " + string.Format("{0:#,##0.00#}", _info.Quantity2);
                            });
                            OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = string.Format("{0}, {1}", barcode, "Miktar aşıldı!") });
                        }
                    }
                }

            }
            else
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = string.Format("{0}, {1}", barcode, Resx.AppLocalization.WARN_RECORDSNOTFOUND) });
            }

            // Reached on every path that does not throw, including the error paths, so the entry
            // is empty for the next scan.
            Device.BeginInvokeOnMainThread(() =>
            {
                edBarcode.Text = null;
            });
            }
            finally
            {
                // Kept in finally so an exception from parsing or the service calls still frees
                // the slot; otherwise every later scan would wait at WaitAsync indefinitely.
                _barcodeLock.Release();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (edBarcode != null)
            {
                // Attached on each appearance and detached in OnDisappearing. Keeping the
                // subscriptions balanced stops a single scan from being processed more than once.
                edBarcode.Completed += EdBarcode_Completed;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                if (btnShippingList != null)
                {
                    btnShippingList.IsEnabled = true;
                }
            });
            try
            {
                // The Properties indexer throws for a missing key. The empty catch swallows that,
                // leaving SalesOrderOid and the button text as they were.
                if (Application.Current.Properties["WMS_ORDEROID"] != null && !_isordersync)
                {
                    _isordersync = true;
                    SalesOrderOid = Convert.ToString(Application.Current.Properties["WMS_ORDEROID"]);
                    if (btnShippingList != null)
                    {
                        btnShipOrderSlips.Text = Convert.ToString(Application.Current.Properties["WMS_ORDERNO"]);
                    }
                    _isordersync = false;
                }
            }
            catch { }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (edBarcode != null)
            {
                edBarcode.Completed -= EdBarcode_Completed;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                btnShippingList.IsEnabled = false;
            });
        }

        /// <summary>
        /// Passes the entry text as it stands when editing completes; ProcessBarcode clears it on
        /// the main thread afterwards.
        /// </summary>
        private async void EdBarcode_Completed(object sender, EventArgs e)
        {
            await ProcessBarcode(edBarcode.Text);
        }
    }
}

/*
 * Handles the line-level work of a warehouse slip page: opening a detail panel for a tapped line,
 * turning a scanned barcode into slip lines, and moving lines from a separate item list into the
 * slip. ProcessBarcode decodes the scan through BarcodeHelper. It then either matches it against
 * order lines kept in the application properties, merges or adds a line for an item outside the
 * order, or runs serial-number checks and adds a new line. AddItemsToSlipSilent and AddItemsToSlip
 * run the same sync loop over itemList; only the second recalculates discounts, totals and
 * maturity groups afterwards. All of them share slip.Items, filterObject.IsChanged, lstItems and
 * the _speedScroll flag, and list updates are pushed onto the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SlideOverKit;
using Acr.UserDialogs;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Core.Data;
using teltaRia.Resx;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using AppResources = teltaRia.Resx.AppLocalization;

namespace teltaRia.Pages
{
    public partial class pgWMSSlipItems : MenuContainerPage, INSPage
    {






        /// <summary>
        /// Opens the detail slide panel for a tapped line. The selection is cleared on every path
        /// so that tapping the same row again raises the event again.
        /// </summary>
        private void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Taps that arrive while items are loading or the page is busy are dropped, and the
            // row is deselected.
            if (_isitemsloading || IsBusy)
            {
                lstItems.SelectedItem = null;
                return;
            }
            if (e.SelectedItem != null)
            {
                // Free lines that belong to an optional campaign cannot be opened for editing.
                if ((e.SelectedItem as NSProductTransaction).IsFree)
                {
                    if ((e.SelectedItem as NSProductTransaction).OptionalCampaign.HasValue)
                    {
                        lstItems.SelectedItem = null;
                        return;
                    }
                }
                // Free lines that carry a fixed discount value are blocked in the same way.
                if ((e.SelectedItem as NSProductTransaction).IsFree)
                {
                    if ((e.SelectedItem as NSProductTransaction).FDiscount.HasValue)
                    {
                        lstItems.SelectedItem = null;
                        return;
                    }
                }
                // The slide menu is created on the first tap and kept in the field for later taps.
                if (this.slideMenuView == null)
                {
                    this.slideMenuView = new pgWMSSlipItemSlideMenu(this);
                }
                // The panel is filled and shown only when its detail view is not already busy;
                // otherwise the tap only deselects the row.
                if (!this.slideMenuView.IsBusy(SlipItemSlideType.Detail))
                {
                    this.slideMenuView.BeforeShow(SlipItemSlideType.Detail, e.SelectedItem as NSProductTransaction);
                    this.ShowMenuAction?.Invoke();
                }
            }
            lstItems.SelectedItem = null;
        }

        /// <summary>
        /// Decodes a scanned barcode and updates slip.Items. An unreadable code, or a zero
        /// quantity, takes the final else branch. If an order-line list is stored under WMSOITMS,
        /// the scan goes to order matching and then to the non-order path. Otherwise the
        /// serial-number path runs.
        /// </summary>
        private async Task ProcessBarcode(string barcode)
        {
            // ConfigureAwait(false) lets the rest of the method continue on a thread-pool thread.
            // This is why every list or notification update below is wrapped in
            // Device.BeginInvokeOnMainThread.
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

            var _ret = BarcodeHelper.ProcessBarcodeEx(barcode);
            // A negative Qty passes this check. Later branches then treat it like no quantity and
            // add one unit.
            if (_ret != null && _ret.Qty != 0)
            {
                //Dispatch item kaynaklı sipariş
                bool fromDIItem = false;

                if (Application.Current.Properties["WMSOITMS"] != null)
                {
                    // The stored list holds the order lines this slip is being filled against;
                    // each line's Quantity2 is reused here as a scratch total of what has already
                    // been scanned.
                    List<raProductTransaction> ritms = Application.Current.Properties["WMSOITMS"] as List<raProductTransaction>;

                    if (ritms.Count > 0)
                    {
                        //Sipariş miktarı ayarlanır
                        foreach (raProductTransaction ritm in ritms)
                        {
                            // Quantity2 is rebuilt from zero on every scan from the slip lines
                            // linked to this order line, so it cannot drift after lines are edited
                            // or removed.
                            ritm.Quantity2 = 0;
                            foreach (NSProductTransaction stItem in slip.Items.FindAll(pred => pred.DispatchItem == ritm.Oid))
                            {
                                // Converts the slip line's quantity into the order line's terms by
                                // multiplying by Denominator and dividing by Numerator; for
                                // example a quantity of 2 in a unit with Numerator 1 and
                                // Denominator 12 contributes 24.
                                double t_quantity = stItem.Quantity * stItem.Unit.Denominator / stItem.Unit.Numerator;
                                ritm.Quantity2 += t_quantity;
                            }
                        }

                        raProductTransaction d_itm = null;
                        // Picks the first order line, in list order, for the scanned product that
                        // still has an open quantity (Quantity greater than the scanned total).
                        // When every matching line is fully scanned, d_itm stays null and the scan
                        // falls through to the non-order path.
                        foreach (raProductTransaction ritm in ritms)
                        {
                            if (ritm.Product == _ret.Product && ritm.Quantity > ritm.Quantity2)
                            {
                                d_itm = ritm;
                                break;
                            }
                        }

                        if (d_itm != null)
                        {
                            fromDIItem = true;
                            // Reuses a slip line already tied to this order line with the same
                            // product and unit, so repeated scans add to one line.
                            NSProductTransaction itf = slip.Items.Find(pred => pred.DispatchItem == d_itm.Oid && pred.Product == _ret.Product && pred.Unit.OID == _ret.ProductUnit);

                            if (itf == null)
                            {
                                // A new line copies the order line's campaign, free-goods flags,
                                // discounts and unit price, and is marked price-modified.
                                itf = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                                // The unit is looked up by the OID the barcode decoded.
                                itf.Unit = itf.Units.Find(pred => { return pred.OID == _ret.ProductUnit; });
                                itf.FFold = d_itm.FFold;
                                itf.FDiscount = d_itm.FDiscount;
                                itf.FGiven = d_itm.FGiven;
                                itf.SetGuid = d_itm.SetGuid;
                                itf.OptionalCampaign = d_itm.OptionalCampaign;
                                itf.IsFree = d_itm.IsFree;
                                itf.UnitPrice = d_itm.UnitPrice;
                                itf.IsPriceModified = true;
                                itf.IsInSlip = true;

                                if (!string.IsNullOrEmpty(_ret.SerialNo))
                                {
                                    itf.SerialNo = _ret.SerialNo;
                                }

                                // Discount lines are matched by Index. Indexes that exist only on
                                // the order line are skipped, and updated ones are flagged
                                // IsModified.
                                foreach (var l in d_itm.DiscountLines)
                                {
                                    NSProductDiscountLine updl = itf.DiscountLines.Find(pred => pred.Index == l.Index);
                                    if (updl != null)
                                    {
                                        updl.Rate = l.Rate;
                                        updl.Discount = l.Discount;
                                        updl.Given = l.Given;
                                        updl.IsModified = true;
                                    }
                                }
                                slip.Items.Add(itf);
                            }

                            // The added amount is converted from the scanned unit into the line's
                            // own unit. Example: Qty 2 in a unit with Denominator 12 and Numerator
                            // 1, added to a line whose unit is 1/1, gives 2 × 12 / 1 × 1 / 1 = 24.
                            if (_ret.Qty > 0)
                            {
                                // ProductUnit -1 means the barcode named no unit, so the quantity
                                // is added as it stands with no conversion.
                                if (_ret.ProductUnit != -1)
                                {
                                    foreach (var unit in itf.Units)
                                    {
                                        if (unit.OID == _ret.ProductUnit)
                                        {
                                            itf.Quantity += _ret.Qty * unit.Denominator / unit.Numerator * itf.Unit.Numerator / itf.Unit.Denominator;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    itf.Quantity += _ret.Qty;
                                }
                            }
                            else
                            {
                                if (_ret.ProductUnit != -1)
                                {
                                    foreach (var unit in itf.Units)
                                    {
                                        if (unit.OID == _ret.ProductUnit)
                                        {
                                            // Without a quantity on the barcode one scanned unit
                                            // is added. The 1d literal keeps the expression in
                                            // floating point, so integer unit fields do not
                                            // truncate the ratio.
                                            itf.Quantity += 1d * unit.Denominator / unit.Numerator * itf.Unit.Numerator / itf.Unit.Denominator;
                                            break;
                                        }
                                    }
                                }

                                else
                                {
                                    itf.Quantity += 1;
                                }
                            }
                            itf.IsInSlip = true;
                            // Quantity2 on the slip line grows by one per scan, however much
                            // quantity the scan added.
                            itf.Quantity2 += 1;
                            // Builds the "scanned / ordered" text in the line's unit; for example
                            // line Quantity 5 against an order Quantity of 10 with a 1/1 unit
                            // gives "5 / 10".
                            itf.DispatchItemQuantityString = itf.Quantity.ToString() + " / " + (d_itm.Quantity * itf.Unit.Numerator / itf.Unit.Denominator).ToString();
                            itf.DispatchItem = d_itm.Oid;
                            itf.HasDispatchItem = true;

                            // Only this property gets an explicit binding refresh, so the
                            // pending-order text updates without rebuilding the list.
                            itf.UpdatePropertyBinding("PendingOrderQtyFormatted");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // _speedScroll is raised only around the ScrollTo call, and only
                                // when the line sits beyond index 25 in slip.Items.
                                if (slip.Items.FindIndex(pred => pred == itf) > 25)
                                    _speedScroll = true;
                                lstItems.ScrollTo(itf, ScrollToPosition.MakeVisible, true);
                                _speedScroll = false;
                            });
                        }
                    }

                    //Sipariş dışı ürün okuttu upsert bakılır varsa kaydet yoksa
                    if (!fromDIItem)
                    {
                        var findItem = slip.Items.Find(pred => pred.Product == _ret.Product && pred.Unit.OID == _ret.ProductUnit);
                        if (findItem != null)
                        {
                            // A scan without a positive quantity adds one.
                            findItem.Quantity += _ret.Qty > 0 ? _ret.Qty : 1;
                        }
                        else if (!ParamHelper.GetBoolParameterValue("P1351"))
                        {
                            // With P1351 off, the new line is added only after the pallet list
                            // page reports a positive result. If that page is closed without one,
                            // the created transaction is never put into the slip.
                            var itf = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // The -1 arguments and the serial number are passed straight to
                                // the pallet page, and the slip's loading flag travels in
                                // PropertyBag.
                                new pgProductPalletList(itf.Product, -1, -1, _ret.SerialNo, (notify) =>
                                {
                                    if (notify.Result)
                                    {
                                        // The page's returned data is stored as the line's pallet
                                        // items before the unit and quantity are set.
                                        itf.PalletItems = notify.Data as List<NSProductPalletItem>;

                                        if (_ret.ProductUnit != -1)
                                        {
                                            itf.Unit = itf.Units.Find(pred => { return pred.OID == _ret.ProductUnit; });
                                        }
                                        if (_ret.Qty > 0)
                                        {
                                            itf.Quantity = _ret.Qty;
                                        }
                                        else
                                        {
                                            itf.Quantity = 1;
                                        }
                                        itf.IsInSlip = true;
                                        if (!string.IsNullOrEmpty(_ret.SerialNo))
                                        {
                                            itf.SerialNo = _ret.SerialNo;
                                        }
                                        slip.Items.Add(itf);
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            if (slip.Items.FindIndex(pred => pred == itf) > 25)
                                                _speedScroll = true;

                                            lstItems.ScrollTo(itf, ScrollToPosition.MakeVisible, true);

                                            _speedScroll = false;
                                        });

                                    }
                                })
                                { PropertyBag = this.slip.IsLoadingSlip }.Show();
                            });
                        }
                        else
                        {
                            // With P1351 on, the line is built on the main thread. Its units are
                            // refreshed from the server first so that the unit lookup below can
                            // find the scanned unit.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                var itf = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                                // The server pull is skipped while popBusy is already busy, and a
                                // null result keeps the units the line already had. In both cases
                                // the line is still added.
                                if (!popBusy.IsBusy)
                                {
                                    popBusy.IsBusy = true;
                                    var lstUnits = await AppVALVIVIO.restServiceManager.PullProductUnits(itf.Product);
                                    if (lstUnits != null)
                                    {
                                        itf.Units = lstUnits;
                                    }
                                    popBusy.IsBusy = false;
                                }
                                if (_ret.ProductUnit != -1)
                                {
                                    // If the OID is not among the units, Find leaves Unit null.
                                    itf.Unit = itf.Units.Find(pred => { return pred.OID == _ret.ProductUnit; });
                                }
                                if (_ret.Qty > 0)
                                {
                                    itf.Quantity = _ret.Qty;
                                }
                                else
                                {
                                    itf.Quantity = 1;
                                }
                                itf.IsInSlip = true;
                                if (!string.IsNullOrEmpty(_ret.SerialNo))
                                {
                                    itf.SerialNo = _ret.SerialNo;
                                }
                                slip.Items.Add(itf);
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (slip.Items.FindIndex(pred => pred == itf) > 25)
                                        this._speedScroll = true;

                                    this.lstItems.ScrollTo(itf, ScrollToPosition.MakeVisible, true);

                                    this._speedScroll = false;
                                });

                            });
                        }
                        // Returns focus to the barcode field so the next scan can be typed or read
                        // without a tap.
                        Device.BeginInvokeOnMainThread(() => barcodeBar.Focus());
                    }

                }
                else
                {
                    bool serialError = false;
                    // The server's serial record may be null, and that case is handled differently
                    // for outbound and receiving slips further down.
                    var _serialinf = AppVALVIVIO.restServiceManager.PullProductSerial(_ret.SerialNo);
                    // These checks run only when parameter P1300 is on.
                    if (ParamHelper.GetBoolParameterValue("P1300"))
                    {
                        if (_serialinf != null)
                        {
                            // A test date in year 1900 or earlier is treated as "not tested" and
                            // is the only date check that blocks the scan.
                            if (_serialinf.TestDate.Year <= 1900)
                            {
                                serialError = true;
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.ERR_SERIAL_IS_NOT_TESTED}" });
                                });
                            }
                            else if (_serialinf.TestDate.AddYears(10) < DateTime.Today)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.ERR_PROD_SERIAL_ALREDYEXPIRED}" });
                                });
                            }
                            else
                            {
                                // Days left until the ten-year mark. For example a serial tested
                                // ten years minus 60 days ago has 60 days left, which is under 90,
                                // so a warning is shown but the scan goes on.
                                var testDate = _serialinf.TestDate.AddYears(10) - DateTime.Today;
                                if (testDate.TotalDays < 90)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.ERR_PROD_SERIAL_EXPIRY}" });
                                    });

                                }
                            }
                        }

                        // A serial already on any slip line blocks the scan, and one message is
                        // queued per matching line.
                        foreach (var transactionItem in slip.Items)
                        {
                            if (transactionItem.SerialNo == _ret.SerialNo)
                            {
                                serialError = true;
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.ERR_PROD_SERIAL_EXIST_SLIP}" });
                                });
                            }
                        }
                    }

                    if (!serialError)
                    {
                        // For outbound slip types with P1300 on, a serial the server does not know
                        // is rejected and nothing is added.
                        if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.WarehouseDispatch)
                        {
                            if (ParamHelper.GetBoolParameterValue("P1300") && _serialinf == null)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.ERR_RECORD_NOT_FOUNDED}" });
                                });
                                return;
                            }
                        }
                        // On a warehouse receive, a serial that already exists on the server is
                        // rejected, whether P1300 is on or off.
                        if (slip.Type == enumSlipType.WarehouseReceive)
                        {
                            if (_serialinf != null)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.WARN_PROD_SERIAL_EXIST_RECORD}" });
                                });
                                return;
                            }
                        }

                        // The serial path always creates a new line and never merges into an
                        // existing one, so each serial gets its own row.
                        var itm = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);

                        if (_ret.ProductUnit != -1)
                        {
                            itm.Unit = itm.Units.Find(pred => { return pred.OID == _ret.ProductUnit; });
                        }

                        if (_ret.Qty > 0)
                        {
                            itm.Quantity = _ret.Qty;
                        }
                        else
                        {
                            itm.Quantity = 1;
                        }
                        itm.IsInSlip = true;
                        // Price and VAT are applied after the unit and quantity are set and before
                        // the serial is attached.
                        slip.ApplyPriceAndVat(itm);
                        if (!string.IsNullOrEmpty(_ret.SerialNo))
                        {
                            itm.SerialNo = _ret.SerialNo;
                        }
                        slip.Items.Add(itm);
                        // Plays the scan sound once the line is in slip.Items.
                        DependencyService.Get<IAudio>().PlayAudio();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The list is refreshed before ScrollTo runs in the same main-thread
                            // call, and the filter is marked changed first.
                            filterObject.IsChanged = true;
                            RefreshItems();
                            if (slip.Items.FindIndex(pred => pred == itm) > 25)
                                _speedScroll = true;
                            this.lstItems.ScrollTo(itm, ScrollToPosition.MakeVisible, true);
                            _speedScroll = false;
                        });
                    }
                }
            }
            else
            {
                // An unreadable barcode, or a zero quantity, plays the sound and reports the raw
                // barcode text as not found.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyService.Get<IAudio>().PlayAudio();
                });

                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{barcode}, {AppResources.WARN_NORECORDFOUNDED}" });
                // For inbound slip types with P1300 on, a decoded serial gets extra messages. If
                // the serial is already in the slip, it is reported as a duplicate. If the server
                // has no record of it, the user is told the serial must be saved first.
                if (_ret != null && !string.IsNullOrEmpty(_ret.SerialNo))
                {
                    if (slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.PurchaseWaybill || slip.Type == enumSlipType.WarehouseReceive)
                    {
                        if (ParamHelper.GetBoolParameterValue("P1300"))
                        {
                            bool itemFound = false;
                            foreach (var transactionItem in slip.Items)
                            {
                                if (transactionItem.SerialNo == _ret.SerialNo)
                                {
                                    itemFound = true;
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.ERR_PROD_SERIAL_EXIST_SLIP}" });
                                    });
                                }
                            }

                            if (!itemFound)
                            {
                                AppVALVIVIO.restServiceManager.PullProductSerial(_ret.SerialNo);
                                if (AppVALVIVIO.restServiceManager.PullProductSerial(_ret.SerialNo) == null)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppResources.WARN_PROD_SERIAL_FIRST_SAVE}" });
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Syncs itemList into slip.Items without recalculating totals. It marks the filter changed
        /// and returns true when any line was added or removed. It returns false, with nothing
        /// changed, when itemList is null.
        /// </summary>
        public bool AddItemsToSlipSilent()
        {
            if (this.itemList is null) return false;

            bool modified = false;
            foreach (NSProductTransaction titem in itemList)
            {
                if (titem != null)
                {
                    if (titem.IsInSlip)
                    {
                        // A line already in the slip is removed once its quantity falls to zero or
                        // below; positive quantities are left as they are.
                        if (titem.Quantity <= 0)
                        {
                            slip.Items.Remove(titem);
                            modified = true;
                        }
                    }
                    else
                    {
                        // A line not yet in the slip joins it only with a positive quantity.
                        if (titem.Quantity > 0)
                        {
                            titem.IsInSlip = true;
                            // A free quantity becomes a separate free line with all eight
                            // discounts zeroed. QuantityFree is then reset so a later sync does
                            // not add the free line twice.
                            if (titem.QuantityFree > 0)
                            {
                                NSProductTransaction ffItem = AppVALVIVIO.odService.AddProductTransaction(titem.Product);
                                if (ffItem != null)
                                {
                                    ffItem.Quantity = titem.QuantityFree;
                                    ffItem.Dis1 = 0;
                                    ffItem.Dis2 = 0;
                                    ffItem.Dis3 = 0;
                                    ffItem.Dis4 = 0;
                                    ffItem.Dis5 = 0;
                                    ffItem.Dis6 = 0;
                                    ffItem.Dis7 = 0;
                                    ffItem.Dis8 = 0;
                                    ffItem.IsFree = true;
                                    ffItem.IsInSlip = true;

                                    slip.Items.Add(ffItem);
                                }
                                titem.QuantityFree = 0;
                            }
                            try
                            {
                                // On sales return slips, a line without a reason gets the default
                                // reason whose id is stored in P0340. An empty parameter leaves
                                // the reason null, and any exception during the lookup is ignored
                                // so the line is still added.
                                if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
                                {
                                    if (titem.Reason == null)
                                    {
                                        var r_oid = teltaRia.Core.Helpers.ParamHelper.GetStringParameterValue("P0340");
                                        if (!string.IsNullOrEmpty(r_oid))
                                        {
                                            titem.Reason = AppVALVIVIO.odService.GetReturnReason(r_oid);
                                        }
                                    }
                                }

                            }
                            catch { }


                            slip.Items.Add(titem);
                            modified = true;
                            // Skips the free-quantity block below, which this branch has already
                            // handled.
                            continue;
                        }
                        // A line with no positive quantity but a free quantity adds only its free
                        // line. The line itself stays out of the slip.
                        if (titem.QuantityFree > 0)
                        {
                            NSProductTransaction ffItem = AppVALVIVIO.odService.AddProductTransaction(titem.Product);
                            if (ffItem != null)
                            {
                                ffItem.Quantity = titem.QuantityFree;
                                ffItem.Dis1 = 0;
                                ffItem.Dis2 = 0;
                                ffItem.Dis3 = 0;
                                ffItem.Dis4 = 0;
                                ffItem.Dis5 = 0;
                                ffItem.Dis6 = 0;
                                ffItem.Dis7 = 0;
                                ffItem.Dis8 = 0;
                                ffItem.IsFree = true;
                                ffItem.IsInSlip = true;

                                modified = true;
                                slip.Items.Add(ffItem);
                            }
                            titem.QuantityFree = 0;
                        }
                    }

                }
            }
            // filterObject.IsChanged is only ever set to true here, never cleared.
            if (modified)
            {
                this.filterObject.IsChanged = true;
            }

            return modified;
        }


        /// <summary>
        /// Runs the same sync loop as AddItemsToSlipSilent and then recalculates the slip.
        /// Discounts, totals and maturity groups are redone when lines changed or the slip was
        /// already flagged changed. Otherwise only the totals are recalculated.
        /// </summary>
        private void AddItemsToSlip()
        {
            if (this.itemList is null) return;

            bool modified = false;
            foreach (NSProductTransaction titem in itemList)
            {
                if (titem != null)
                {
                    if (titem.IsInSlip)
                    {
                        if (titem.Quantity <= 0)
                        {
                            slip.Items.Remove(titem);
                            modified = true;
                        }
                    }
                    else
                    {
                        if (titem.Quantity > 0)
                        {
                            titem.IsInSlip = true;
                            if (titem.QuantityFree > 0)
                            {
                                NSProductTransaction ffItem = AppVALVIVIO.odService.AddProductTransaction(titem.Product);
                                if (ffItem != null)
                                {
                                    ffItem.Quantity = titem.QuantityFree;
                                    ffItem.Dis1 = 0;
                                    ffItem.Dis2 = 0;
                                    ffItem.Dis3 = 0;
                                    ffItem.Dis4 = 0;
                                    ffItem.Dis5 = 0;
                                    ffItem.Dis6 = 0;
                                    ffItem.Dis7 = 0;
                                    ffItem.Dis8 = 0;
                                    ffItem.IsFree = true;
                                    ffItem.IsInSlip = true;


                                    slip.Items.Add(ffItem);

                                }
                                titem.QuantityFree = 0;
                            }
                            try
                            {
                                if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
                                {
                                    if (titem.Reason == null)
                                    {
                                        var r_oid = teltaRia.Core.Helpers.ParamHelper.GetStringParameterValue("P0340");
                                        if (!string.IsNullOrEmpty(r_oid))
                                        {
                                            titem.Reason = AppVALVIVIO.odService.GetReturnReason(r_oid);
                                        }
                                    }
                                }

                            }
                            catch { }


                            slip.Items.Add(titem);
                            modified = true;
                            continue;
                        }
                        if (titem.QuantityFree > 0)
                        {
                            NSProductTransaction ffItem = AppVALVIVIO.odService.AddProductTransaction(titem.Product);
                            if (ffItem != null)
                            {
                                ffItem.Quantity = titem.QuantityFree;
                                ffItem.Dis1 = 0;
                                ffItem.Dis2 = 0;
                                ffItem.Dis3 = 0;
                                ffItem.Dis4 = 0;
                                ffItem.Dis5 = 0;
                                ffItem.Dis6 = 0;
                                ffItem.Dis7 = 0;
                                ffItem.Dis8 = 0;
                                ffItem.IsFree = true;
                                ffItem.IsInSlip = true;

                                modified = true;
                                slip.Items.Add(ffItem);
                            }
                            titem.QuantityFree = 0;
                        }
                    }

                }
            }
                // IsSlipChanged is cleared before recalculating. Discounts are calculated before
                // totals, so the totals include the new discounts.
                if (modified || slip.IsSlipChanged)
                {
                    slip.IsSlipChanged = false;
                    slip.CalculateDiscounts(false);
                    slip.CalculateSlipTotals(false);
                    this.filterObject.IsChanged = true;
                    foreach (NSProductTransaction lItem in slip.Items)
                    {
                        // Only lines with no maturity group yet and at least one maturity option
                        // are assigned one; groups already chosen are kept.
                        if (lItem != null && lItem.MaturityGroup == null && lItem.MaturityList.Count > 0)
                        {
                            // The options are sorted by MaturityDay so the loop below finds the
                            // smallest match.
                            lItem.MaturityList = lItem.MaturityList.OrderBy(o => o.MaturityDay).ToList();
                            int day = 0;
                            int index = -1;
                            for (int i = 0; i < lItem.MaturityList.Count; i++)
                            {
                                // Because day starts at 0 and the loop stops at the first match,
                                // this picks the first option above zero days that also reaches
                                // the slip's DueDay. With options 0, 30 and 60 days: a slip DueDay
                                // of 45 picks 60, and a DueDay of 0 picks 30.
                                if (lItem.MaturityList[i].MaturityDay > day && lItem.MaturityList[i].MaturityDay >= slip.DueDay)
                                {
                                    index = i;
                                    day = lItem.MaturityList[i].MaturityDay;
                                    break;
                                }
                            }
                            if (index != -1)
                            {
                                lItem.MaturityGroup = lItem.MaturityList[index];
                                lItem.DueDay = lItem.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                // When no option reaches the slip's DueDay, the longest term is
                                // used. For example a DueDay of 90 with options up to 60 picks 60.
                                lItem.MaturityGroup = lItem.MaturityList[lItem.MaturityList.Count - 1];
                                lItem.DueDay = lItem.MaturityGroup.MaturityDay;
                            }
                        }
                    }

                }
                else
                {
                    slip.CalculateSlipTotals(false);
                }
         

        }

        /// <summary>
        /// Returns the search bar text in upper case with Turkish capitals folded to plain Latin
        /// letters, so "şişe" becomes "SISE" whether ToUpper maps i to İ or to I.
        /// </summary>
        private string GetSearchSqlText()
        {
            return searchBar.Text.ToUpper().Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G").Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O");
        }

    }
}

/*
 * Handles barcode scans and one side-menu click for the slip item page, as part of the partial
 * class pgWMSSlipItems. OnBarcodeResult checks a scanned serial against the slip and a backend
 * serial record, then hands the record to slip.SerialDispatch; OnRaBarcodeResult queries the
 * backend for dispatch items of the scanned product and, when one fits, appends a new
 * NSProductTransaction to slip.Items. Both handlers call the web service synchronously, post
 * alerts, refreshes and focus changes through Device.BeginInvokeOnMainThread, and set
 * filterObject.IsChanged before RefreshItems. OnItemClick swaps the page shown in mWindow["frame"]
 * and closes the menu.
 */
using mobileNSCoreLib.Communication;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.WMS;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pgWMSSlipItems : SlideOverKit.MenuContainerPage, INSPage
    {
        /// <summary>
        /// Validates one scanned serial and dispatches it into the slip. Checks run in a fixed
        /// order: already in the slip, then backend lookup, then product match, then test status;
        /// the first failing check shows an alert, refocuses barcodeBar and returns, so nothing is
        /// dispatched.
        /// </summary>
        void OnBarcodeResult(BarcodeHelperResult _ret)
        {

            // A serial counts as a duplicate only if a slip item with the same SerialNo also has
            // IsInSlip true. When SerialNo is null or empty this check is skipped and the backend
            // lookup still runs.
            if (!string.IsNullOrEmpty(_ret.SerialNo) && slip.Items.Exists(x => x.SerialNo == _ret.SerialNo && x.IsInSlip == true))
            {
                // Alerts and focus changes are posted to the main thread, so they run there
                // whichever thread invokes this handler; the return that follows does not wait for
                // the alert.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    barcodeBar.Focus();
                    await DisplayAlert(AppLocalization.LBL_WARN, "Seri zaten okutuldu!", AppLocalization.BTN_CONTINUE);

                });

                return;
            }


            // Stays null when the lookup fails; the null value then sends control to the else
            // branch further down.
            raProductSerial _serialinf = null;

            // The service client is disposed at the end of the using block, so only the query
            // result is kept after it.
            using (var ws = new WSNuevo.WSS(AppProps.BackendServiceUrl))
            {

                var qResult = ws.GetProductSerialBySerial(_ret.SerialNo);

                // A failed query is not reported here; it leaves _serialinf null, the same as a
                // serial that is unknown.
                if (qResult.IsSuccess)
                {
                    _serialinf = qResult.ResultObject;
                }
            }

            // Only a known serial record reaches the dispatch path; everything else goes to the
            // container, not-found or focus-only handling.
            if (_serialinf != null)
            {

                // The backend record must belong to the product the scan was made for; a serial of
                // another product is rejected before any test or quantity check.
                if (_serialinf.Product != _ret.Product)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        barcodeBar.Focus();
                        await DisplayAlert(AppLocalization.LBL_WARN, "Seri numarası istenen ürüne ait değil!", AppLocalization.BTN_CONTINUE);

                    });

                    return;

                }

                // Blocks only when all three hold. Example: TestRequired true, TestReslut not
                // PASS, PassTheTest false gives the alert; the same record with PassTheTest true
                // goes on to dispatch, and a record with TestRequired false is never blocked here.
                if (_serialinf.TestRequired == true && _serialinf.TestReslut != NSProductTestResults.PASS && !_ret.PassTheTest)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        barcodeBar.Focus();
                        await DisplayAlert(AppLocalization.LBL_WARN, "Test Yapılmalı!", AppLocalization.BTN_CONTINUE);

                    });

                    return;

                }

                // The scanned quantity replaces the quantity carried by the backend record before
                // the record is handed to the slip.
                _serialinf.Quantity = _ret.Qty;

                // Runs on the calling thread, before the UI refresh below is posted.
                slip.SerialDispatch(_serialinf);

                // The filter flag is raised before RefreshItems runs, and focus returns to
                // barcodeBar for the next scan.
                Device.BeginInvokeOnMainThread(() =>
                {
                    filterObject.IsChanged = true;
                    RefreshItems();

                    barcodeBar.Focus();
                });



            }
            else
            {

                // A successful scan of a container barcode with no serial record opens
                // pgCreateSerial with the scanned SerialNo and IdNo, but only when the slip has a
                // source (SourceWhsDeptOid not -1); otherwise it falls through to the checks
                // below.
                if (_ret.IsSuccess && _ret.IsContainerBarcode && slip.SourceWhsDeptOid != -1)
                {

                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PushAsync(new pgCreateSerial(_ret.SerialNo, _ret.IdNo));
                    });

                    return;
                }

                // A scan that the barcode helper itself marked as unsuccessful gets the not-found
                // alert.
                if (_ret != null && !_ret.IsSuccess)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        barcodeBar.Focus();
                        await DisplayAlert(AppLocalization.LBL_WARN, "Seri bulunamadı!", AppLocalization.BTN_CONTINUE);
                    });
                    return;
                }


                // A successful scan with no serial record that is not a container case only
                // returns focus to barcodeBar, with no alert.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    barcodeBar.Focus();
                });

            }

        }
        /// <summary>
        /// Builds a new slip line from a backend dispatch item for the scanned product. A scan with
        /// a SerialCode is matched by serial; otherwise Qty, CWQty and SerialNo pick which list is
        /// searched and how the quantity is set. The result is added to slip.Items only when some
        /// branch finds a match.
        /// </summary>
        void OnRaBarcodeResult(BarcodeHelperResult _ret)
        {

            // -1 marks a slip without a source; no backend query is made and only the alert is
            // shown.
            if (slip.SourceWhsDeptOid == -1)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(AppLocalization.LBL_WARN, "Kaynakta okuttuğunuz ürün yok!", AppLocalization.LBL_CLOSE);
                });
            }
            else
            {
                // Everything below works on the result of this single query; the client is
                // disposed when the block ends.
                using (var ws = new WSNuevo.WSS(AppProps.BackendServiceUrl))
                {
                    // Both dates are passed as DateTime.MinValue. The Oids of all current slip
                    // items, the slip Oid and its project are passed with the product and the
                    // source dept.
                    var qry = ws.GetDispatchItems
                        (
                        DateTime.MinValue,
                        DateTime.MinValue,
                        _ret.Product,
                        slip.SourceWhsDeptOid,
                        slip.Items.Select(x => x.Oid).ToList(),
                        slip.Oid,
                        slip.ProjectNo
                        );


                    NSProductTransaction _itf = null;

                    // Active items are those whose IsShout is anything other than true; items with
                    // IsShout true go to the separate out-stock list below.
                    List<raProductTransaction> _activeDispatchItems = qry.ResultObject.Where(x => x.IsShout != true).ToList<raProductTransaction>();

                    if (_activeDispatchItems != null)
                    {
                        // A slip project other than "-1" keeps only active items of that same
                        // project.
                        if (slip.ProjectNo != "-1")
                        {
                            _activeDispatchItems = _activeDispatchItems.Where(x => x.ProjectNo == slip.ProjectNo).ToList<raProductTransaction>();
                        }
                        else
                        {
                            // With project "-1", only active items that have no project are kept,
                            // so project-bound items are left out.
                            _activeDispatchItems = _activeDispatchItems.Where(x => string.IsNullOrEmpty(x.ProjectNo)).ToList<raProductTransaction>();
                        }

                    }

                    // Out-stock items are taken from the unfiltered result, so they are not
                    // narrowed by project.
                    List<raProductTransaction> _outStockItems = qry.ResultObject.Where(x => x.IsShout == true).ToList<raProductTransaction>();


                    // Serial path: it searches the whole query result, both active and out-stock,
                    // ignoring the project filter.
                    if (!string.IsNullOrEmpty(_ret.SerialCode))
                    {

                        // Picks the first item with the scanned product and SerialNo that is not
                        // already linked in the slip, meaning no slip item has the same product,
                        // serial and a DispatchItem equal to this item's Oid. This lets the same
                        // serial be taken again from a different dispatch item.
                        var _dispatchItem = qry.ResultObject.FirstOrDefault(x => x.Product == _ret.Product && x.SerialNo == _ret.SerialNo && !slip.Items.Exists(y => y.Product == _ret.Product && y.SerialNo == _ret.SerialNo && y.DispatchItem == x.Oid));

                        if (_dispatchItem != null)
                        {
                            // The new line is marked as in the slip and not complete; its identity
                            // fields and completion state come from the dispatch item, and no
                            // quantity is set here.
                            _itf = new NSProductTransaction()
                            {
                                Oid = _dispatchItem.Oid,
                                Shout = false,
                                IsComplete = false,
                                IsInSlip = true,
                                IsNewDispatch = _dispatchItem.IsNewDispatch,

                                Product = _dispatchItem.Product,
                                ProductCode = _dispatchItem.ProductCode,
                                ProductName = _dispatchItem.ProductName,

                                SerialNo = _dispatchItem.SerialNo,


                                WaybillTrdLine = _dispatchItem.WaybillTrdLine,
                                CompleteState = _dispatchItem.Complete,


                            };

                            // Responsible persons are copied one by one into new
                            // NSProductResponsiblePersons objects, so the line does not hold the
                            // dispatch item's objects.
                            foreach (var item in _dispatchItem.ResponsiblePersons)
                            {
                                _itf.ResponsiblePersons.Add(new NSProductResponsiblePersons() { Oid = item.Oid, SpecialCode = item.SpecialCode, SpecialDesc = item.SpecialDesc });
                            }


                            // The conversion rate is copied before the unit is looked up; the unit
                            // lookup below does not change it.
                            _itf.UnitConvRate = _dispatchItem.UnitConvRate;

                            // -1 means the dispatch item has no unit; otherwise the unit is taken
                            // from _itf.Units by OID, and Find leaves Unit null when no entry has
                            // that OID.
                            if (_dispatchItem.Unit != -1)
                            {
                                _itf.Unit = _itf.Units.Find(x => x.OID == _dispatchItem.Unit);
                            }

                            // Serial fallback: only an empty serial on the line is replaced by the
                            // dispatch item's serial.
                            if (string.IsNullOrEmpty(_itf.SerialNo))
                            {
                                _itf.SerialNo = _dispatchItem.SerialNo;
                            }


                            // Removes the matched item from the local query result list only.
                            qry.ResultObject.Remove(_dispatchItem);

                        }
                        else
                        {
                            // No unlinked dispatch item carries this serial, so the alert is shown
                            // and _itf stays null, which means nothing is added.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert(AppLocalization.LBL_WARN, "Kaynakta okuttuğunuz ürün yok!", AppLocalization.LBL_CLOSE);
                            });
                        }

                    }
                    else
                    {
                        // Plain product scan with no quantities and no serial. The line is built
                        // without setting Quantity. Other blocks below can also match the same
                        // scan.
                        if (_ret.Qty == 0 && _ret.CWQty == 0 && _ret.SerialNo == null)
                        {
                            raProductTransaction _dispatchItem = null;
                            if (_activeDispatchItems != null)
                            {
                                // Searches active items first, skipping any dispatch item already
                                // linked to a slip line for this product that is in the slip, has
                                // no serial and has RealizedRemainingQuantity of exactly 0.
                                _dispatchItem = _activeDispatchItems.FirstOrDefault(x => x.Product == _ret.Product && !slip.Items.Exists(y => y.Product == _ret.Product && y.RealizedRemainingQuantity == 0 && y.IsInSlip == true && y.SerialNo == null && y.DispatchItem == x.Oid));
                            }

                            // Falls back to out-stock items, with the same exclusion, only when no
                            // active item matched.
                            if (_dispatchItem == null && _outStockItems != null)
                            {
                                _dispatchItem = _outStockItems.FirstOrDefault(x => x.Product == _ret.Product && !slip.Items.Exists(y => y.Product == _ret.Product && y.RealizedRemainingQuantity == 0 && y.IsInSlip == true && y.SerialNo == null && y.DispatchItem == x.Oid));
                            }

                            if (_dispatchItem != null)
                            {
                                // Same field copy as the serial path, plus PlannedQyt.
                                _itf = new NSProductTransaction()
                                {
                                    Oid = _dispatchItem.Oid,

                                    Shout = false,
                                    IsComplete = false,
                                    IsInSlip = true,
                                    IsNewDispatch = _dispatchItem.IsNewDispatch,




                                    Product = _dispatchItem.Product,
                                    ProductCode = _dispatchItem.ProductCode,
                                    ProductName = _dispatchItem.ProductName,

                                    SerialNo = _dispatchItem.SerialNo,
                                    WaybillTrdLine = _dispatchItem.WaybillTrdLine,
                                    CompleteState = _dispatchItem.Complete,

                                    PlannedQyt = _dispatchItem.PlannedQyt
                                };

                                foreach (var item in _dispatchItem.ResponsiblePersons)
                                {
                                    _itf.ResponsiblePersons.Add(new NSProductResponsiblePersons() { Oid = item.Oid, SpecialCode = item.SpecialCode, SpecialDesc = item.SpecialDesc });
                                }

                                _itf.UnitConvRate = _dispatchItem.UnitConvRate;

                                if (_dispatchItem.Unit != -1)
                                {
                                    _itf.Unit = _itf.Units.Find(x => x.OID == _dispatchItem.Unit);
                                }

                                if (string.IsNullOrEmpty(_itf.SerialNo))
                                {
                                    _itf.SerialNo = _dispatchItem.SerialNo;
                                }



                                // Discount lines are copied with Value reset to 0 and IsChanged
                                // and Read set to true.
                                if (_dispatchItem.DiscountList != null)
                                {
                                    foreach (var _d in _dispatchItem.DiscountList)
                                    {
                                        // Only one discount per DiscountType is kept. Example: two
                                        // incoming discounts of type 1 give one line, from the
                                        // first of them.
                                        if (_itf.DiscountList.Exists(x => x.DiscountType == _d.DiscountType) == false)
                                        {

                                            _itf.DiscountList.Add(new NSProductDiscountLine()
                                            {
                                                OID = _d.OID,
                                                DiscountType = _d.DiscountType,
                                                Rate = _d.Rate,
                                                Code = _d.DiscountCode,
                                                Value = 0,
                                                IsPercent = _d.IsPercent,
                                                AutoCalc = _d.AutoCalc,
                                                IsChanged = true,
                                                Read = true
                                            });


                                        }
                                    }
                                }

                                // The promotion type is copied as is.
                                _itf.PromotionType = _dispatchItem.PromotionType;


                                if (_dispatchItem.Unit != -1)
                                {
                                    _itf.Unit = _itf.Units.Find(x => x.OID == _dispatchItem.Unit);
                                }

                                if (string.IsNullOrEmpty(_itf.SerialNo))
                                {
                                    _itf.SerialNo = _dispatchItem.SerialNo;
                                }

                            }
                        }


                        // Scan with a positive Qty: only out-stock items are searched. Each of the
                        // four blocks assigns _itf in turn, so when several match, the last block
                        // that finds an item decides the line.
                        if (_ret.Qty > 0 && _outStockItems != null)
                        {
                            // Excludes dispatch items already linked to a slip line for this
                            // product that is in the slip, has no serial and still has
                            // RealizedRemainingQuantity above 0. This is the opposite of the zero
                            // test used by the plain scan.
                            var _dispatchItem = _outStockItems.FirstOrDefault(x => x.Product == _ret.Product && !slip.Items.Exists(y => y.Product == _ret.Product && y.IsInSlip == true && y.RealizedRemainingQuantity > 0 && y.SerialNo == null && y.DispatchItem == x.Oid));

                            if (_dispatchItem != null)
                            {
                                // Quantity is taken from the scanned Qty.
                                _itf = new NSProductTransaction()
                                {
                                    Oid = _dispatchItem.Oid,
                                    Shout = false,
                                    IsComplete = false,
                                    IsInSlip = true,
                                    IsNewDispatch = _dispatchItem.IsNewDispatch,


                                    Quantity = _ret.Qty,

                                    Product = _dispatchItem.Product,
                                    ProductCode = _dispatchItem.ProductCode,
                                    ProductName = _dispatchItem.ProductName,

                                    SerialNo = _dispatchItem.SerialNo,
                                    WaybillTrdLine = _dispatchItem.WaybillTrdLine,
                                    CompleteState = _dispatchItem.Complete,

                                    PlannedQyt = _dispatchItem.PlannedQyt
                                };

                                // Starts from the dispatch item's conversion rate, which the
                                // scanned unit may override below.
                                _itf.UnitConvRate = _dispatchItem.UnitConvRate;

                                if (_dispatchItem.DiscountList != null)
                                {
                                    foreach (var _d in _dispatchItem.DiscountList)
                                    {
                                        if (_itf.DiscountList.Exists(x => x.DiscountType == _d.DiscountType) == false)
                                        {

                                            _itf.DiscountList.Add(new NSProductDiscountLine()
                                            {
                                                OID = _d.OID,
                                                DiscountType = _d.DiscountType,
                                                Rate = _d.Rate,
                                                Code = _d.DiscountCode,
                                                Value = 0,
                                                IsPercent = _d.IsPercent,
                                                AutoCalc = _d.AutoCalc,
                                                IsChanged = true,
                                                Read = true
                                            });


                                        }
                                    }
                                }

                                _itf.PromotionType = _dispatchItem.PromotionType;


                                // The line's unit list is replaced by copies of the dispatch
                                // item's units, so the unit lookup below searches those units.
                                if (_dispatchItem.Units != null)
                                {
                                    _itf.Units = new List<NSProductUnit>();
                                    foreach (var _unit in _dispatchItem.Units)
                                    {
                                        _itf.Units.Add(new NSProductUnit { Code = _unit.Code, DefaultRelation = _unit.DefaultRelation, DefaultRelationTag = _unit.DefaultRelationTag, Equivalent = _unit.Equivalent, Name = _unit.Name, OID = _unit.OID, Qty1 = _unit.Qty1, Qty2 = _unit.Qty2, RelatedUnit = _unit.RelatedUnit });

                                    }
                                }


                                // When the scan carries a unit, it replaces the unit from the
                                // dispatch item. Example: ProductUnit 7 and a dispatch unit with
                                // OID 7 and Equivalent 12 give Unit set to that copy and
                                // UnitConvRate 12.
                                if (_ret.ProductUnit != -1)
                                {
                                    _itf.Unit = _itf.Units.Find(x => x.OID == _ret.ProductUnit);

                                    // When the scanned unit is not among the dispatch item's
                                    // units, the rate stays at the dispatch item's UnitConvRate.
                                    if (_dispatchItem.Units != null && _dispatchItem.Units.Exists(x => x.OID == _ret.ProductUnit))
                                    {
                                        _itf.UnitConvRate = _dispatchItem.Units.First(x => x.OID == _ret.ProductUnit).Equivalent;
                                    }
                                }

                                // Inside this block Qty is positive, so the scanned quantity is
                                // written again.
                                if (_ret.Qty > 0)
                                {
                                    _itf.Quantity = _ret.Qty;
                                }
                                else
                                {
                                    _itf.Quantity = 1;
                                }

                            }
                        }


                        // Catch-weight scan: it searches active, project-filtered items only, and
                        // the line's quantity is CWQty. When Qty is also positive, this block runs
                        // after the out-stock one and its match replaces that one's line.
                        if (_ret.CWQty > 0 && _activeDispatchItems != null)
                        {

                            // Uses the same exclusion as the Qty block, based on lines still
                            // having a positive remaining quantity.
                            var _dispatchItem = _activeDispatchItems.FirstOrDefault(x => x.Product == _ret.Product && !slip.Items.Exists(y => y.Product == _ret.Product && y.IsInSlip == true && y.RealizedRemainingQuantity > 0 && y.SerialNo == null && y.DispatchItem == x.Oid));

                            if (_dispatchItem != null)
                            {
                                // Quantity is taken from CWQty, not from Qty.
                                _itf = new NSProductTransaction()
                                {
                                    Oid = _dispatchItem.Oid,
                                    Shout = false,
                                    IsComplete = false,
                                    IsInSlip = true,
                                    IsNewDispatch = _dispatchItem.IsNewDispatch,


                                    Quantity = _ret.CWQty,

                                    Product = _dispatchItem.Product,
                                    ProductCode = _dispatchItem.ProductCode,
                                    ProductName = _dispatchItem.ProductName,
                                    SerialNo = _dispatchItem.SerialNo,
                                    WaybillTrdLine = _dispatchItem.WaybillTrdLine,
                                    CompleteState = _dispatchItem.Complete,

                                    PlannedQyt = _dispatchItem.PlannedQyt
                                };

                                _itf.UnitConvRate = _dispatchItem.UnitConvRate;

                                if (_dispatchItem.DiscountList != null)
                                {
                                    foreach (var _d in _dispatchItem.DiscountList)
                                    {
                                        if (_itf.DiscountList.Exists(x => x.DiscountType == _d.DiscountType) == false)
                                        {
                                            _itf.DiscountList.Add(new NSProductDiscountLine()
                                            {
                                                OID = _d.OID,
                                                DiscountType = _d.DiscountType,
                                                Rate = _d.Rate,
                                                Code = _d.DiscountCode,
                                                Value = 0,
                                                IsPercent = _d.IsPercent,
                                                AutoCalc = _d.AutoCalc,
                                                IsChanged = true,
                                                Read = true
                                            });
                                        }
                                    }
                                }

                                _itf.PromotionType = _dispatchItem.PromotionType;


                                // The unit changes only if the scanned unit equals the dispatch
                                // item's unit or is in its Units list; the lookup runs on
                                // _itf.Units, which this block does not replace.
                                if (_dispatchItem.Unit == _ret.ProductUnit || (_dispatchItem.Units != null && _dispatchItem.Units.Exists(x => x.OID == _ret.ProductUnit)))
                                {
                                    _itf.Unit = _itf.Units.Find(x => x.OID == _ret.ProductUnit);

                                    if (_dispatchItem.Units != null && _dispatchItem.Units.Exists(x => x.OID == _ret.ProductUnit))
                                    {
                                        _itf.UnitConvRate = _dispatchItem.Units.First(x => x.OID == _ret.ProductUnit).Equivalent;
                                    }

                                }

                            }
                        }
                        // With both quantities 0, this block runs after the plain-scan block and
                        // searches out-stock items with the positive-remaining exclusion. Its
                        // match, if any, replaces the line chosen above.
                        if (_ret.CWQty == 0 && _ret.Qty == 0 && _outStockItems != null)
                        {
                            // Out-stock only, skipping dispatch items already linked to an
                            // in-slip, serial-less line of this product with
                            // RealizedRemainingQuantity above 0.
                            var _dispatchItem = _outStockItems.FirstOrDefault(x => x.Product == _ret.Product && !slip.Items.Exists(y => y.Product == _ret.Product && y.IsInSlip == true && y.RealizedRemainingQuantity > 0 && y.SerialNo == null && y.DispatchItem == x.Oid));

                            if (_dispatchItem != null)
                            {
                                // Quantity starts as Qty, which is 0 here, and is set again below.
                                _itf = new NSProductTransaction()
                                {
                                    Oid = _dispatchItem.Oid,
                                    Shout = false,
                                    IsComplete = false,
                                    IsInSlip = true,
                                    IsNewDispatch = _dispatchItem.IsNewDispatch,

                                    Quantity = _ret.Qty,

                                    Product = _dispatchItem.Product,
                                    ProductCode = _dispatchItem.ProductCode,
                                    ProductName = _dispatchItem.ProductName,

                                    SerialNo = _dispatchItem.SerialNo,
                                    WaybillTrdLine = _dispatchItem.WaybillTrdLine,
                                    CompleteState = _dispatchItem.Complete,

                                    PlannedQyt = _dispatchItem.PlannedQyt
                                };

                                _itf.UnitConvRate = _dispatchItem.UnitConvRate;

                                if (_dispatchItem.DiscountList != null)
                                {
                                    foreach (var _d in _dispatchItem.DiscountList)
                                    {
                                        if (_itf.DiscountList.Exists(x => x.DiscountType == _d.DiscountType) == false)
                                        {

                                            _itf.DiscountList.Add(new NSProductDiscountLine()
                                            {
                                                OID = _d.OID,
                                                DiscountType = _d.DiscountType,
                                                Rate = _d.Rate,
                                                Code = _d.DiscountCode,
                                                Value = 0,
                                                IsPercent = _d.IsPercent,
                                                AutoCalc = _d.AutoCalc,
                                                IsChanged = true,
                                                Read = true
                                            });


                                        }
                                    }
                                }

                                _itf.PromotionType = _dispatchItem.PromotionType;


                                // The scanned unit and its Equivalent are applied the same way as
                                // in the Qty block, but without copying the dispatch item's unit
                                // list.
                                if (_ret.ProductUnit != -1)
                                {
                                    _itf.Unit = _itf.Units.Find(x => x.OID == _ret.ProductUnit);

                                    if (_dispatchItem.Units != null && _dispatchItem.Units.Exists(x => x.OID == _ret.ProductUnit))
                                    {
                                        _itf.UnitConvRate = _dispatchItem.Units.First(x => x.OID == _ret.ProductUnit).Equivalent;
                                    }

                                }

                                // Qty is 0 in this block, so Quantity always ends as 1.
                                if (_ret.Qty > 0)
                                {
                                    _itf.Quantity = _ret.Qty;
                                }
                                else
                                {
                                    _itf.Quantity = 1;
                                }

                            }

                        }

                    }

                    // Nothing is added when no branch found a dispatch item.
                    if (_itf != null)
                    {
                        // The line is appended on the calling thread; only the filter flag and
                        // RefreshItems are posted to the main thread.
                        slip.Items.Add(_itf);
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });
                    }
                }

            }

        }

        /// <summary>
        /// Handles taps on side-menu items; only mniRptPickListItem is acted on, and any other
        /// sender is ignored.
        /// </summary>
        void OnItemClick(object sender, EventArgs e)
        {
            // The check is by reference against the menu item field, so a different MenuItem
            // instance does not match.
            if (sender as MenuItem == mniRptPickListItem)
            {
                // Replaces the page held under the "frame" key with a new pick list report built
                // from _dispatchPromise.
                mWindow["frame"] = new pgPickListItemRpt(_dispatchPromise);

                // showMenu is cleared before HideMenu is called, so the flag and the menu close
                // together.
                showMenu = false;
                HideMenu();
            }
        }
    }
}

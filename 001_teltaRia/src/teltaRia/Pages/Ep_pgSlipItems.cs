/*
 * Validates and applies what a user enters on one product line of a slip, inside the cell template
 * of the pgSlipItems list. State is shared through Application.Current.Properties: "SLIP" holds
 * the slip being edited, "ITKeypad" the keypad, "CONTENTPAGE" the page, and "PROPOSAL_ITEMS" and
 * "PNDSP" optional lists of proposal lines and pending dispatch lines. Binding a line fills in its
 * pending quantity, barcode and price. Changing its unit reprices it and rechecks the quantity
 * limits. Dismissing the keypad runs the entered value through several checks and writes the
 * quantity and price only if every check passes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;
using Acr.UserDialogs;
using DevExpress.Mobile.DataGrid;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using ImageCircle.Forms.Plugin.Abstractions;
using SlideOverKit;
using mobileNSCoreLib;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Helpers;
using mobileNSCoreLib.ContactInfo;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Resx;
using teltaRia.Pages.Popups;

namespace teltaRia.Pages
{
    public partial class pgSlipItems : MenuContainerPage, INSPage
    {
        public partial class SlipItemTemplate : ViewCell
        {
            // EVENTS -----------------------------------------------------
            private async void Keypad_OnDismiss(object sender, KeypadDismissEvent e)
            {

                // Runs when the shared keypad closes, and validates _keypad.value for the line
                // held in _keypad.selectedObject before storing it. Each failed check shows a
                // message and returns, leaving the line's previous Quantity in place.
                ppKeypad _keypad = Application.Current.Properties["ITKeypad"] as ppKeypad;
                // Detaches itself first, before any early return, so one dismissal of the shared
                // keypad runs this handler only once.
                _keypad.OnDismiss -= Keypad_OnDismiss;

                NSProductSlip _sl = Application.Current.Properties["SLIP"] as NSProductSlip;

                if (_sl.IsGALDAVIKTalep)
                {
                    // For an IsGALDAVIKTalep slip the value may not exceed QuantityFree, and may
                    // not be zero while QuantityFree is positive. With QuantityFree 5, the value 6
                    // fails, 0 fails and 3 passes; with QuantityFree 0, the value 0 passes.
                    if (_keypad.value > (_keypad.selectedObject as NSProductTransaction).QuantityFree || ((_keypad.selectedObject as NSProductTransaction).QuantityFree > 0 && _keypad.value == 0))
                    {
                        (Application.Current as NSApplication)
                            .OnNotify(new NSNotify
                            {
                                Type = enumNotifyType.Error,
                                Data = "Talep miktarı sipariş miktarından büyük yada eşit olmalı!"
                            });
                        if (!(Application.Current.Properties["CONTENTPAGE"] is pgSlipItems))
                        {
                            (Application.Current.Properties["CONTENTPAGE"] as pgSlipItems)
                                .slideMenuView = new pgSlipItemSlideMenu((Application.Current.Properties["CONTENTPAGE"] as pgSlipItems));
                        }
                        // Opens the detail slide for the rejected line only when that slide is not
                        // already busy, so a second rejection does not prepare it twice.
                        if (!(Application.Current.Properties["CONTENTPAGE"] as pgSlipItems).slideMenuView.IsBusy(SlipItemSlideType.Detail))
                        {
                            (Application.Current.Properties["CONTENTPAGE"] as pgSlipItems).slideMenuView
                                .BeforeShow(SlipItemSlideType.Detail, (_keypad.selectedObject as NSProductTransaction));

                            (Application.Current.Properties["CONTENTPAGE"] as pgSlipItems).ShowMenuAction?.Invoke();
                        }
                        return;
                    }
                }


                if (Application.Current.Properties["PROPOSAL_ITEMS"] != null)
                {
                    // When proposal lines are present, the entered value is limited by what
                    // remains on the proposal line for the same Product.
                    NSProductTransaction _pd = _keypad.selectedObject as NSProductTransaction;
                    raProductTransaction _itm = (Application.Current.Properties["PROPOSAL_ITEMS"] as List<raProductTransaction>)
                                        .Find(x => x.Product == _pd.Product);

                    // Converts the value into the proposal's units and compares it with Quantity
                    // minus Quantity2. For example, value 3 with Denominator 12 and Numerator 1
                    // gives 36; against Quantity 50 and Quantity2 20, 36 exceeds 30 and is
                    // rejected.
                    if (_itm != null && (_keypad.value * _pd.Unit.Denominator / _pd.Unit.Numerator) > (_itm.Quantity - _itm.Quantity2))
                    {
                        (Application.Current as NSApplication)
                            .OnNotify(new NSNotify
                            {
                                Type = enumNotifyType.Error,
                                Data = "VERİLEBİLECEK MİKTAR AŞILDI!"
                            });
                        return;
                    }
                }

                // Return slips of these four types skip every minimum, maximum and fold check
                // below.
                if (_sl.Type != enumSlipType.PurchaseReturnInvoice
                  && _sl.Type != enumSlipType.PurchaseReturnWaybill
                  && _sl.Type != enumSlipType.SalesReturnDispatch
                  && _sl.Type != enumSlipType.SalesReturnInvoice)
                {
                    // An integer value above 1 selects the quota lookup that takes this parameter
                    // as an argument. Any other value falls through to the per-product min/fold
                    // rules in the else branch.
                    int _mxFldVar = ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD");
                    if (_mxFldVar > 1)
                    {

                        // The quota check in this branch runs only when PRDQTYMAXASFOLD_NC is 0.
                        // Otherwise the value goes straight to being stored.
                        if (ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD_NC") == 0)
                        {

                            NSProductQtyQuata _qtQUATA = AppVALVIVIO.odService.GetProductQtyQuataMDW(_mxFldVar, (_keypad.selectedObject as NSProductTransaction).Code, (_keypad.selectedObject as NSProductTransaction).Unit.Name);
                            if (_qtQUATA != null)
                            {
                                // A value below Min or above Fold is outside the quota. Add1 or
                                // Add2 equal to 99 turns that case into a yes/no confirmation;
                                // every other out-of-range case is a hard error.
                                if ((_keypad.value < _qtQUATA.Min || _keypad.value > _qtQUATA.Fold))
                                {
                                    if (_keypad.value < _qtQUATA.Min && _qtQUATA.Add1 == 99)
                                    {
                                        // Awaits the user's answer. Choosing No abandons the
                                        // entry, and choosing Yes lets execution continue past the
                                        // quota check to store the value.
                                        if (!await (Application.Current.Properties["CONTENTPAGE"] as ContentPage).DisplayAlert("Uyarı", $"Sipariş adedi Min.Miktar kuralına uymuyor! ({_qtQUATA.Min}) Girdiğiniz sipariş adetini onaylıyor musunuz?", AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                        {
                                            return;
                                        }
                                    }
                                    else if (_keypad.value > _qtQUATA.Fold && _qtQUATA.Add2 == 99)
                                    {
                                        if (!await (Application.Current.Properties["CONTENTPAGE"] as ContentPage).DisplayAlert("Uyarı", $"Sipariş adedi Maks.Miktar kuralına uymuyor! ({_qtQUATA.Fold}) Girdiğiniz sipariş adetini onaylıyor musunuz?", AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                        {
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        (Application.Current as NSApplication)
                                          .OnNotify(new NSNotify
                                          {
                                              Type = enumNotifyType.Error,
                                              Data = $"Min. Max.Miktar kuralına uyulmadı! Min./Max. Miktar {_qtQUATA.Min}{_qtQUATA.Fold}"
                                          });
                                        return;
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        //---- min-max
                        var _qtQUATA = AppVALVIVIO.odService.GetProductQtyQuata((_keypad.selectedObject as NSProductTransaction).Product);
                        // Both the minimum and the fold rule apply only when Min is positive. A
                        // product with Min 0 is not checked against Fold either.
                        if (_qtQUATA.Min > 0)
                        {
                            // The limits are expressed in the sales unit, taken from eSalesUnit
                            // when set and otherwise from sSalesUnit, and looked up by OID in the
                            // line's Units.
                            NSProductUnit _u = null;
                            if ((_keypad.selectedObject as NSProductTransaction).eSalesUnit != null)
                            {
                                _u = (_keypad.selectedObject as NSProductTransaction).Units
                                .Find(x => x.OID == (_keypad.selectedObject as NSProductTransaction).eSalesUnit.Value);
                            }
                            else
                            {
                                _u = (_keypad.selectedObject as NSProductTransaction).Units
                                .Find(x => x.OID == (_keypad.selectedObject as NSProductTransaction).sSalesUnit);
                            }

                            // Converts the value from the line's current unit into the sales unit.
                            // For example, 2 in a unit with Denominator 12 and Numerator 1 gives
                            // 24, and a sales unit with Numerator 1 and Denominator 6 turns that
                            // into 4.
                            var _qty = _keypad.value
                                * (_keypad.selectedObject as NSProductTransaction).Unit.Denominator
                                / (_keypad.selectedObject as NSProductTransaction).Unit.Numerator
                                * _u.Numerator
                                / _u.Denominator;

                            if (_qty < _qtQUATA.Min)
                            {
                                (Application.Current as NSApplication)
                                    .OnNotify(new NSNotify
                                    {
                                        Type = enumNotifyType.Error,
                                        Data = string.Format(AppLocalization.ERR_MINQTYLIMIT, _qtQUATA.Min, _u.Name)
                                    });
                                return;
                            }
                            if (_qtQUATA.Fold > 0)
                            {
                                // The boolean form of PRDQTYMAXASFOLD makes Fold an upper bound.
                                // Without it, Fold is a step the quantity must be a multiple of.
                                if (ParamHelper.GetBoolParameterValue("PRDQTYMAXASFOLD"))
                                {
                                    if (_qty > _qtQUATA.Fold)
                                    {
                                        (Application.Current as NSApplication)
                                            .OnNotify(new NSNotify
                                            {
                                                Type = enumNotifyType.Error,
                                                Data = $"Max.Miktar kuralına uyulmadı! Min.Miktar. {_qtQUATA.Fold}{_u.Name}"
                                            });
                                        return;
                                    }
                                }
                                else if (_qty % _qtQUATA.Fold != 0)
                                {
                                    (Application.Current as NSApplication)
                                        .OnNotify(new NSNotify
                                        {
                                            Type = enumNotifyType.Error,
                                            Data = string.Format(AppLocalization.ERR_PRDFOLDLIMIT, _qtQUATA.Fold, _u.Name)
                                        });
                                    // In the multiple case, 10 with Fold 4 leaves remainder 2 and
                                    // is rejected, while 12 passes.
                                    return;
                                }
                            }

                        }
                    }
                }

                (_keypad.selectedObject as NSProductTransaction).Quantity = _keypad.value;

                // Price and VAT are applied only after the new Quantity is set, so they are
                // computed from the accepted value.
                _sl.ApplyPriceAndVat((_keypad.selectedObject as NSProductTransaction));

                if (Application.Current.Properties["PNDSP"] != null)
                {
                    // Matches the edited line to a pending dispatch line whose Oid equals its
                    // DispatchItem, to show progress as "entered / pending".
                    NSProductTransaction _ptnp = (Application.Current.Properties["PNDSP"] as List<NSProductTransaction>).Find(x => x.Oid == (_keypad.selectedObject as NSProductTransaction).DispatchItem);
                    if (_ptnp != null)
                    {
                        // Quantity2 below is copied from Quantity whenever the pending-dispatch
                        // list exists, even when no matching dispatch line is found.
                        if (!string.IsNullOrEmpty((_keypad.selectedObject as NSProductTransaction).DispatchItem))
                        {
                            (_keypad.selectedObject as NSProductTransaction).DispatchItemQuantityString = (_keypad.selectedObject as NSProductTransaction).Quantity.ToString() + " / " + _ptnp.Quantity.ToString();
                        }
                    }

                    (_keypad.selectedObject as NSProductTransaction).Quantity2 = (_keypad.selectedObject as NSProductTransaction).Quantity;
                }

            }

            /// <summary>
            /// Reacts to the user picking a different unit by repricing the line and rechecking its
            /// quantity in the new unit.
            /// </summary>
            private void BtnUnit_SelectedIndexChanged(object sender, EventArgs e)
            {
                var _pd = (BindingContext as NSProductTransaction);
                var _sl = (Application.Current.Properties["SLIP"] as NSProductSlip);

                //fiyat hesapla
                if (!_pd.IsPriceModified && _pd.Unit != null)
                {
                    // Reprices only when the user has not edited the price by hand and a unit is
                    // selected.
                    ProductPriceAndVAT _pp = ConditionHelper.GetProductPrice(_pd, _sl);
                    _pd.VAT = _pp.VAT;
                    _pd.IsVATIncluded = _pp.IsVATInc;
                    if (_pd.IsVATIncluded)
                    {
                        _pd.VATPrice = _pp.Price;
                        // Splits a VAT-inclusive price into its net part. The 100.00 literal
                        // forces floating division, so VAT 18 and price 118 give 118 / 1.18 = 100
                        // rather than an integer quotient.
                        _pd.UnitPrice = Convert.ToDouble(_pd.VATPrice) / ((_pd.VAT + 100) / 100.00);

                    }
                    else
                    {
                        _pd.UnitPrice = _pp.Price;
                        _pd.VATPrice = Convert.ToDouble(_pd.UnitPrice) * ((_pd.VAT + 100) / 100.00);

                    }
                    if (_pp.Discountless)
                    {
                        // A discountless price clears every discount line and flags it as
                        // modified.
                        foreach (var _d in _pd.DiscountLines)
                        {
                            _d.Rate = 0;
                            _d.GivenLimit = null;
                            _d.Discount = null;
                            _d.Given = null;
                            _d.IsModified = true;
                        }
                    }
                }

                if (_pd.Unit != null)
                {
                    // Uses the same min/fold rules as the keypad's else branch, with the
                    // sales-unit conversion applied to the quantity already on the line.
                    NSProductQtyQuata _qtQUATA = AppVALVIVIO.odService.GetProductQtyQuata(_pd.Product);
                    if (_qtQUATA.Min > 0)
                    {
                        NSProductUnit _u = null;
                        if (_pd.eSalesUnit != null)
                        {
                            _u = _pd.Units
                                .Find(x => x.OID == _pd.eSalesUnit.Value);
                        }
                        else
                        {
                            _u = _pd.Units
                                .Find(x => x.OID == _pd.sSalesUnit);
                        }
                        var _qty = _pd.Quantity
                            * _pd.Unit.Denominator
                            / _pd.Unit.Numerator
                            * _u.Numerator
                            / _u.Denominator;

                        if (_qty < _qtQUATA.Min)
                        {
                            (Application.Current as NSApplication)
                                .OnNotify(new NSNotify
                                {
                                    Type = enumNotifyType.Error,
                                    Data = string.Format(AppLocalization.ERR_MINQTYLIMIT, _qtQUATA.Min, _u.Name)
                                });
                            // Unlike the keypad handler, a failed check here resets Quantity to 0,
                            // because the previous quantity no longer fits the new unit.
                            _pd.Quantity = 0;
                            return;
                        }
                        if (_qtQUATA.Fold > 0)
                        {
                            if (ParamHelper.GetBoolParameterValue("PRDQTYMAXASFOLD"))
                            {
                                if (_qty > _qtQUATA.Fold)
                                {
                                    (Application.Current as NSApplication)
                                        .OnNotify(new NSNotify
                                        {
                                            Type = enumNotifyType.Error,
                                            Data = $"Max.Miktar kuralına uyulmadı! Min.Miktar. {_qtQUATA.Fold}{_u.Name}"
                                        });
                                    _pd.Quantity = 0;
                                    return;
                                }
                            }
                            else if (_qty % _qtQUATA.Fold != 0)
                            {
                                (Application.Current as NSApplication)
                                    .OnNotify(new NSNotify
                                    {
                                        Type = enumNotifyType.Error,
                                        Data = string.Format(AppLocalization.ERR_PRDFOLDLIMIT, _qtQUATA.Fold, _u.Name)
                                    });
                                _pd.Quantity = 0;
                                return;
                            }
                        }

                    }
                }
            }

            //------------------------------------------------------------
            protected override void OnBindingContextChanged()
            {

                // Fills in data the line needs for display each time the cell is bound to a line,
                // fetching from the service only what is still missing.
                var _pd = (BindingContext as NSProductTransaction);
                if (_pd == null)
                {
                    // A null or non-transaction context, as when a cell is recycled, only runs the
                    // base handling.
                    base.OnBindingContextChanged();
                    return;
                }
                var _sl = (Application.Current.Properties["SLIP"] as NSProductSlip);

                if (_sl.IsGALDAVIKTalep)
                {
                    // For an IsGALDAVIKTalep slip the pending quantity is always QuantityFree.
                    // Being non-null, it also skips the service lookup below.
                    _pd.PendingOrderQty = _pd.QuantityFree;
                }

                if (!_pd.HasDispatchItem)
                {
                    // Fetched once per line: after the first binding PendingOrderQty is set, so
                    // rebinding does not call the service again.
                    if (_pd.PendingOrderQty == null)
                    {
                        NSCurrAcc _ca = _sl.CurrAcc;
                        if (_sl.DispatchCurrAcc != null)
                        {
                            // The dispatch account, when set, takes precedence over the slip's
                            // account for the pending-order lookup.
                            _ca = _sl.DispatchCurrAcc;
                        }
                        _pd.PendingOrderQty = AppVALVIVIO.odService.GetProductPendingOrderQty(_pd.Product, _ca.OID, _pd.Unit.OID);
                    }
                }

                if (_pd.Barcode == null)
                {
                    _pd.Barcode = AppVALVIVIO.odService.GetProductUnitBarcodeAtleasOne(_pd.Product, _pd.Unit.OID);
                    if (_pd.Barcode == null)
                    {
                        // Stores an empty string when no barcode exists, so the null check above
                        // stops repeating the lookup on later bindings.
                        _pd.Barcode = "";
                    }
                }

                // Prices only new lines that have no manual price and no unit price yet, so
                // reopening an existing line keeps its stored price.
                if (!_pd.IsInSlip && !_pd.IsPriceModified && _pd.UnitPrice == 0)
                {
                    ProductPriceAndVAT _pp = ConditionHelper.GetProductPrice(_pd, _sl);

                    // The condition quantity and condition price are kept only on this first
                    // pricing, not when the unit changes.
                    _pd.CondQty = _pp.ConQty;
                    _pd.CondPrice = _pp.ConPrice;

                    _pd.VAT = _pp.VAT;
                    _pd.IsVATIncluded = _pp.IsVATInc;
                    if (_pd.IsVATIncluded)
                    {
                        _pd.VATPrice = _pp.Price;
                        _pd.UnitPrice = Convert.ToDouble(_pd.VATPrice) / ((_pd.VAT + 100) / 100.00);

                    }
                    else
                    {
                        _pd.UnitPrice = _pp.Price;
                        _pd.VATPrice = Convert.ToDouble(_pd.UnitPrice) * ((_pd.VAT + 100) / 100.00);

                    }
                    if (_pp.Discountless)
                    {
                        foreach (var _d in _pd.DiscountLines)
                        {
                            _d.Rate = 0;
                            _d.GivenLimit = null;
                            _d.Discount = null;
                            _d.Given = null;
                            _d.IsModified = true;
                        }
                    }
                }

                if (Application.Current.Properties["PROPOSAL_ITEMS"] != null)
                {
                    raProductTransaction _itm = (Application.Current.Properties["PROPOSAL_ITEMS"] as List<raProductTransaction>)
                                        .Find(x => x.Product == _pd.Product);
                    if (_itm != null)
                    {
                        // A proposal line overrides both the pending quantity and the unit price,
                        // and runs after the pricing step above so the proposal's price wins.
                        // VATPrice is then rebuilt from the line's VAT.
                        _pd.PendingOrderQty = _itm.Quantity - _itm.Quantity2;
                        _pd.UnitPrice = _itm.UnitPrice;
                        _pd.VATPrice = Convert.ToDouble(_pd.UnitPrice) * ((_pd.VAT + 100) / 100.00);

                    }
                }

                // The base call comes last, so the BindingContextChanged event is raised only
                // after the line has been filled.
                base.OnBindingContextChanged();
            }



            /// <summary>
            /// Only forwards to ViewCell's own handling; the cell class declares no fields of its
            /// own to release here.
            /// </summary>
            protected override void OnDisappearing()
            {
                base.OnDisappearing();
            }

        }

    }
}

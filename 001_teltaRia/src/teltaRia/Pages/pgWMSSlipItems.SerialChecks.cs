/*
 * Adds a scanned product, held in _ret, to the slip's items after comparing the serial card's
 * customer account in _serialinf with the slip's account. When the accounts conflict, a yes/no
 * alert must be confirmed before anything is added. Each add builds a transaction from _ret, plays
 * an audio cue and queues pno.ClearProcessing on the main thread. CheckSerialDuplicationAsync can
 * also append an inner product line when the slip's serial state is DOLU. Both methods are async
 * void, so callers cannot await them and regain control at the first DisplayAlert.
 */
using Acr.UserDialogs;
using DevExpress.Mobile.Core;
using mobileNSCoreLib.Paging;
using DLToolkit.Forms.Controls;
using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using SlideOverKit;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace teltaRia.Pages
{
    public partial class pgWMSSlipItems : MenuContainerPage, INSPage
    {
        private async void CheckSerialDuplicationAsync()
        {
            if (_serialinf.CurrAcc != null && slip.CurrAcc != null)
            {
                // The serial card's account id is compared with the slip account's OID. For
                // example, 12 against 15 takes the confirmation path, while 12 against 12 adds
                // directly.
                if (_serialinf.CurrAcc.Value != slip.CurrAcc.OID)
                {
                    var answer = await DisplayAlert(AppLocalization.LBL_WARN, "Seri Kartı başka bir müşterinin üzerinde görünüyor. Bu müşteriye aktarmak istediğinize emin misiniz?", AppLocalization.BTN_YES, AppLocalization.BTN_NO);
                    // Answering no adds nothing and leaves pno's processing state as it is.
                    if (answer)
                    {
                        // The unit is overridden only when ProductUnit isn't -1. Otherwise the
                        // unit set by AddProductTransaction stays.
                        var pret = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                        if (_ret.ProductUnit != -1)
                            pret.Unit = pret.Units.Find(x => x.OID == _ret.ProductUnit);

                        // Zero or negative scanned quantities fall back to 1: Qty 0 or -2 gives 1,
                        // and Qty 3 gives 3.
                        if (_ret.Qty > 0)
                            pret.Quantity = _ret.Qty;
                        else
                            pret.Quantity = 1;
                        pret.IsInSlip = true;
                        // A null or empty scanned serial keeps whatever SerialNo the new
                        // transaction already has.
                        if (!string.IsNullOrEmpty(_ret.SerialNo))
                            pret.SerialNo = _ret.SerialNo;
                        slip.Items.Add(pret);
                        // When the slip's serial state name is DOLU in any letter case, the
                        // product's custom code 5 names an inner product. That product is looked
                        // up by code and added as a separate quantity-1 line. A missing code or
                        // product adds no extra line.
                        if (slip.SerialState.Name.ToUpper() == "DOLU")
                        {
                            var pid = AppVALVIVIO.odService.GetProductCustomCode5(pret.Product);
                            if (pid != null)
                            {
                                var innerProd = AppVALVIVIO.odService.GetProductbyCode(pid.Name);
                                if (innerProd != null)
                                {
                                    var inPret = AppVALVIVIO.odService.AddProductTransaction(innerProd.OID);
                                    inPret.Quantity = 1;
                                    inPret.IsInSlip = true;
                                    slip.Items.Add(inPret);
                                }
                            }
                        }
                        // The audio cue signals the add. The processing reset goes through
                        // BeginInvokeOnMainThread, so it runs on the UI thread after the current
                        // work.
                        DependencyService.Get<IAudio>().PlayAudio();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pno.ClearProcessing();
                        });
                    }
                }
                else
                {
                    // The accounts match, so the line is added without asking, using the same
                    // unit, quantity, serial and DOLU rules.
                    var pret = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                    if (_ret.ProductUnit != -1)
                        pret.Unit = pret.Units.Find(x => x.OID == _ret.ProductUnit);

                    if (_ret.Qty > 0)
                        pret.Quantity = _ret.Qty;
                    else
                        pret.Quantity = 1;
                    pret.IsInSlip = true;
                    if (!string.IsNullOrEmpty(_ret.SerialNo))
                        pret.SerialNo = _ret.SerialNo;
                    slip.Items.Add(pret);
                    if (this._serialinf != null && slip.SerialState.Name.ToUpper() == "DOLU")
                    {
                        var pid = AppVALVIVIO.odService.GetProductCustomCode5(pret.Product);
                        if (pid != null)
                        {
                            var innerProd = AppVALVIVIO.odService.GetProductbyCode(pid.Name);
                            if (innerProd != null)
                            {
                                var inPret = AppVALVIVIO.odService.AddProductTransaction(innerProd.OID);
                                inPret.Quantity = 1;
                                inPret.IsInSlip = true;
                                slip.Items.Add(inPret);
                            }
                        }
                    }
                    DependencyService.Get<IAudio>().PlayAudio();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        pno.ClearProcessing();
                    });
                }
            }
            else
            {
                // Either the serial card or the slip has no account, so there is nothing to
                // conflict and the product is added without confirmation.
                var pret = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                if (_ret.ProductUnit != -1)
                    pret.Unit = pret.Units.Find(x => x.OID == _ret.ProductUnit);

                if (_ret.Qty > 0)
                    pret.Quantity = _ret.Qty;
                else
                    pret.Quantity = 1;
                pret.IsInSlip = true;
                if (!string.IsNullOrEmpty(_ret.SerialNo))
                    pret.SerialNo = _ret.SerialNo;
                slip.Items.Add(pret);
                if (this._serialinf != null && slip.SerialState.Name.ToUpper() == "DOLU")
                {
                    var pid = AppVALVIVIO.odService.GetProductCustomCode5(pret.Product);
                    if (pid != null)
                    {
                        var innerProd = AppVALVIVIO.odService.GetProductbyCode(pid.Name);
                        if (innerProd != null)
                        {
                            var inPret = AppVALVIVIO.odService.AddProductTransaction(innerProd.OID);
                            inPret.Quantity = 1;
                            inPret.IsInSlip = true;
                            slip.Items.Add(inPret);
                        }
                    }
                }
                DependencyService.Get<IAudio>().PlayAudio();
                Device.BeginInvokeOnMainThread(() =>
                {
                    pno.ClearProcessing();
                });
            }
        }

        /// <summary>
        /// Unlike CheckSerialDuplicationAsync, this never adds an inner product line, only the
        /// scanned one.
        /// </summary>
        private async void CheckLastSerialOwnerAsync()
        {
            // The alert appears whenever the serial card has a last owner and the slip has an
            // account. The two ids are not compared here.
            if (_serialinf.LastCurrAcc != null && slip.CurrAcc != null)
            {
                var answer = await DisplayAlert(AppLocalization.LBL_WARN, "Seri Kartı başka bir müşterinin üzerinde görünüyor. Bu müşteriye aktarmak istediğinize emin misiniz?", AppLocalization.BTN_YES, AppLocalization.BTN_NO);
                // Answering no adds nothing and does not clear pno's processing state.
                if (answer)
                {
                    var pret = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                    if (_ret.ProductUnit != -1)
                        pret.Unit = pret.Units.Find(x => x.OID == _ret.ProductUnit);

                    if (_ret.Qty > 0)
                        pret.Quantity = _ret.Qty;
                    else
                        pret.Quantity = 1;
                    pret.IsInSlip = true;
                    if (!string.IsNullOrEmpty(_ret.SerialNo))
                        pret.SerialNo = _ret.SerialNo;
                    slip.Items.Add(pret);
                    DependencyService.Get<IAudio>().PlayAudio();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        pno.ClearProcessing();
                    });
                }
            }
            else
            {
                // With no last owner or no slip account, the scanned line is added directly under
                // the same unit, quantity and serial rules.
                var pret = AppVALVIVIO.odService.AddProductTransaction(_ret.Product);
                if (_ret.ProductUnit != -1)
                    pret.Unit = pret.Units.Find(x => x.OID == _ret.ProductUnit);

                if (_ret.Qty > 0)
                    pret.Quantity = _ret.Qty;
                else
                    pret.Quantity = 1;
                pret.IsInSlip = true;
                if (!string.IsNullOrEmpty(_ret.SerialNo))
                    pret.SerialNo = _ret.SerialNo;
                slip.Items.Add(pret);
                DependencyService.Get<IAudio>().PlayAudio();
                Device.BeginInvokeOnMainThread(() =>
                {
                    pno.ClearProcessing();
                });
            }
        }
    }
}

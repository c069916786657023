/*
 * Popup that adds a product line to a slip from a typed or scanned serial number. Both the save
 * button and completing the entry run doEnter, which rejects serials already on the slip and looks
 * the serial up in the local database. On a hit it builds a product transaction with unit,
 * quantity, price and return reason and appends it to the slip's items. The Completed handler is
 * attached in OnAppearing and detached in OnDisappearing, so showing the popup again does not
 * stack handlers. Results are reported both in lblInfo and through the application's OnNotify.
 */
using System;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppSerial : PopupPage
    {
        Entry edtSerial;
        private NSProductSlip _slip;
        INSPage _page;
        Label lblInfo;
        /// <summary>
        /// Warehouse id that filters stock balances in the lookup for non-return slips.
        /// </summary>
        int _wh;
        public ppSerial(NSProductSlip slip, int wh, INSPage page)
        {
            _slip = slip;
            _wh = wh;
            _page = page;
            edtSerial = new Entry { HorizontalOptions=LayoutOptions.FillAndExpand};
            lblInfo = new Label();
            StackLayout logoForm = new StackLayout { BackgroundColor = Color.White, 
                Padding = new Thickness(20,30,20,20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center ,
                   Margin = new Thickness(30,30,30,30),
                HeightRequest=200,
                Orientation=StackOrientation.Vertical,
                Spacing=10,
                Children = { new Label {FontAttributes=FontAttributes.Bold,Text=AppLocalization.LBL_ENTERSERIAL  }, edtSerial , new Button {Text=AppLocalization.BTN_SAVE,Command=new Command(() => { BtSaveClicked(); }) },lblInfo }};
            Content = logoForm;
        }

        /// <summary>
        /// Sender and arguments are not used, so BtSaveClicked can pass nulls; empty input returns
        /// without doing anything.
        /// </summary>
        public void doEnter(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(edtSerial.Text)) return;
            bool bFound = false;
            // Single quotes are doubled so the serial stays inside its SQL string literal.
            String sqlSerial = edtSerial.Text.Replace("'", "''");
            // Default lookup: balance rows for the serial in warehouse _wh, excluding serials
            // already used on transactions of slips with IsSend = 0.
            String sQry = String.Format("select b.Product, b.Amount from SRBalance b where b.Warehouse={1} and b.SerialNo = '{0}' and b.SerialNo not in (select it.SerialNo from EProductSlipTransaction it, EProductSlip i where i.OID = it.Slip and i.IsSend = 0 and (it.SerialNo is not null or it.SerialNo<>''))  ",sqlSerial,_wh);
            // Return slips search earlier invoice items of the slip's current account for the
            // serial instead, and take the product and the invoiced quantity.
            if (_slip.Type== enumSlipType.SalesReturnDispatch || _slip.Type == enumSlipType.SalesReturnInvoice)
            {
                sQry = String.Format("select it.Product, it.Quantity from InvoiceItem it, Invoice i where i.OID = it.InvoiceID and it.SerialNo = '{0}' and i.CurrAcc = {1}", sqlSerial, _slip.CurrAcc.OID);
            }
            // A serial already on this slip is rejected before any query runs; the early return
            // sends its own warning and skips the not-found notification at the end.
            foreach (NSProductTransaction tran in _slip.Items)
            {
                if (tran.SerialNo == edtSerial.Text)
                {
                    lblInfo.Text = AppLocalization.WARN_RECORDSNOTFOUND;
                    (Application.Current as NSApplication).OnNotify(
                        new NSNotify { Type = enumNotifyType.InputsNotValid, Data = AppLocalization.WARN_RECORDSNOTFOUND });

                    return;
                }
            }
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sQry))
            {
                // Only the first matching row is used: column 0 is the product id and column 1 the
                // quantity.
                if (query.Read())
                {
                    bFound = true;
                    int nProduct = query.GetValueInt32(0).Value;
                    NSProductTransaction tran = AppVALVIVIO.odService.AddProductTransaction(nProduct);
                    // For sales orders, parameter P0993 picks the unit: "02" the first, "03" the
                    // second and "04" the third, the last two only when that many units exist;
                    // other values keep the unit AddProductTransaction set.
                    if (_slip.Type==enumSlipType.SalesOrder)
                    {
                        String sType = ParamHelper.GetStringParameterValue("P0993");
                        if (sType=="02")
                        {
                            tran.Unit = tran.Units[0];
                        } else if (sType =="03" )
                        {
                            if (tran.Units.Count > 1)
                                tran.Unit = tran.Units[1];
                        } else if (sType =="04")
                        {
                            if (tran.Units.Count > 2)
                                tran.Unit = tran.Units[2];
                        }
                    }
                    tran.Quantity = query.GetValueDouble(1).Value;
                    tran.SerialNo = edtSerial.Text;
                    tran.IsInSlip = true;
                    ProductPriceAndVAT ppv;
                    ppv = ConditionHelper.GetProductPrice(tran,_slip);

                    // A price is applied only when one is found. IsVATInc decides whether it is
                    // the gross or the net price, and the other is derived with the factor (VAT +
                    // 100) / 100.
                    if (ppv!=null)
                    {
                        if (ppv.IsVATInc)
                        {
                            tran.VATPrice = ppv.Price;
                            tran.UnitPrice = ppv.Price / ((tran.VAT + 100) / 100);
                        }
                        else
                        {
                            tran.UnitPrice = ppv.Price;
                            tran.VATPrice = ppv.Price * ((tran.VAT+100) / 100);
                        }
                    }
                    if (_slip.Type==enumSlipType.SalesReturnDispatch || _slip.Type == enumSlipType.SalesReturnInvoice)
                    {
                        // Return slips get the return reason named by parameter P0340, when it is
                        // set.
                        String RR = ParamHelper.GetStringParameterValue("P0340");
                        if (!String.IsNullOrEmpty(RR))
                        {
                            tran.Reason = AppVALVIVIO.odService.GetReturnReason(RR);
                        }
                    }
                    _slip.Items.Add(tran);

                    (Application.Current as NSApplication).OnNotify(
                        new NSNotify { Type = enumNotifyType.InputsValid, Data = AppLocalization.MSG_SAVINGCOMPLETE });

                    // The entry is cleared and refocused so the next serial can be scanned at
                    // once, and a sound confirms the addition.
                    edtSerial.Text = "";
                    edtSerial.Focus();
                    lblInfo.Text = AppLocalization.MSG_SERIALADDED;

                    DependencyService.Get<IAudio>().PlayAudio();
                } else
                {
                    lblInfo.Text = AppLocalization.WARN_RECORDSNOTFOUND;
                }
            }
            if (!bFound)
            {
                (Application.Current as NSApplication).OnNotify(
                    new NSNotify { Type = enumNotifyType.InputsNotValid, Data = AppLocalization.WARN_RECORDSNOTFOUND });
            }
        }
        public void BtSaveClicked()
        {
            // Sends the button through the same path as the entry's Completed event.
            doEnter(null, null);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            edtSerial.Completed += doEnter;
            edtSerial.Focus();
        }
        protected override void OnDisappearing()
        {
            edtSerial.Completed -= doEnter;
            base.OnDisappearing();
        }	
    }
}

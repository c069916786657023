/*
 * Opens a tabbed slip editor with header, items and totals tabs, for either an existing slip or a
 * newly built one, and shares state through Application.Current.Properties. The constructor resets
 * the shared product filter and sets the title from the slip type. It then either prepares the
 * passed slip or calls CreateSlip, which builds a slip for the "CST" customer and stores it under
 * "SLIP". It reads "SLIP" back and stores per-type settings under "UNTACCS" and "WHAMNT" before
 * adding the tabs.
 */
using System;
using System.Collections.Generic;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using Xamarin.Forms;

using Newtonsoft.Json;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

namespace teltaRia.Pages
{
    public class pgSlip : TabbedPage
    {
        /// <summary>
        /// Construction can throw: the points and shipment-date lookups replace any failure with a
        /// new Exception that carries a fixed message.
        /// </summary>
        public pgSlip(enumSlipType type, NSProductSlip slip)
        {
            #region NEW SLIP
            // Reuses the shared filter or creates and stores a new one. IsChanged is set on every
            // construction; a missing FLTONLYSTOCK entry converts to false.
            npProductFilter filter = Application.Current.Properties["PRFL"] as npProductFilter;
            if (filter == null)
            {
                filter = new npProductFilter();
                Application.Current.Properties["PRFL"] = filter;
            }
            filter.IsOnlyStock = Convert.ToBoolean(Application.Current.Properties["FLTONLYSTOCK"]);
            filter.IsChanged = true;
            #endregion

            // Slip types not listed here leave Title unset.
            if (type == enumSlipType.SalesOrder)
                Title = Resx.AppLocalization.LBL_SALESORDER;
            else if (type == enumSlipType.SalesInvoice)
                Title = Resx.AppLocalization.LBL_SALESINVOICE;
            else if (type == enumSlipType.SalesDispatch)
                Title = Resx.AppLocalization.LBL_SALESWAYBILL;
            else if (type == enumSlipType.SalesReturnDispatch)
                Title = Resx.AppLocalization.LBL_SALESRETURNWAYBILL;
            else if (type == enumSlipType.PurchaseReturnWaybill)
                Title = "Alıştan İade";
            else if (type == enumSlipType.OneToOneExchange)
                Title = "Birebir Değişim";
            else if (type == enumSlipType.SalesReturnInvoice)
                Title = Resx.AppLocalization.LBL_SALESRETURNINVOICE;

            Icon = null;

            if (slip != null)
            {
                // For an existing slip, this reloads the discount types, marks the slip as not new
                // and recomputes both custom-line flags the same way CreateSlip does.
                Application.Current.Properties["IDFS"] = AppVALVIVIO.odService.GetItemDiscountTypes();

                slip.IsNew = false;
                slip.HasCustomLineData = AppVALVIVIO.odService.IsRecordExists("MDW", "ViewOID = -1");
                slip.HasCustomLineData2 = !(string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("P2300")));

                Application.Current.Properties["SLIP"] = slip;

                filter.ProductFilterType = Core.Objects.enumProductFilterType.Items;

                #region GALDAVIK PUAN
                // Runs only when BTTPOINTURL is non-empty; the original exception details are
                // dropped.
                if (!string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("BTTPOINTURL")))
                {
                    try
                    {
                        string currAccCode = slip.DispatchCurrAcc.Code;
                        slip.HasPoints = AppVALVIVIO.restServiceManager.Custom_GALDAVIK_GetPoint(currAccCode, Core.Helpers.ParamHelper.GetStringParameterValue("BTTPOINTURL"));

                    }
                    catch (Exception)
                    {
                        throw new Exception("Müşteri puanı alınamadı!");
                    } 
                }
                #endregion
            }
            else
            {
                CreateSlip(type);
            }

            // Read back from the dictionary so both branches continue with the same slip object.
            NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            bool isUnit = false;
            // The five invoice, dispatch and exchange types share one unit-edit parameter, log
            // with the sales invoice label and store the warehouse total for this slip OID. Types
            // other than these and SalesOrder keep isUnit false.
            switch (type)
            {
                case enumSlipType.SalesInvoice:
                case enumSlipType.SalesDispatch:
                case enumSlipType.SalesReturnDispatch:
                case enumSlipType.SalesReturnInvoice:
                case enumSlipType.OneToOneExchange:
                    isUnit = Core.Helpers.ParamHelper.GetBoolParameterValue(Core.Helpers.ParamHelper.PRM_INVWYBILLUNITEDIT);
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Invoice, _slip.CurrAcc.OID, Resx.AppLocalization.LBL_SALESINVOICE);
                    object whAmnt =  AppVALVIVIO.odService.GetWarehouseTotalBalance(_slip.OID);
                    
                    Application.Current.Properties["WHAMNT"] = whAmnt;
                    break;
                case enumSlipType.SalesOrder:
                    isUnit = Core.Helpers.ParamHelper.GetBoolParameterValue(Core.Helpers.ParamHelper.PRM_ORDERSLIPUNITEDIT);
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.OrderSlip, _slip.CurrAcc.OID, Resx.AppLocalization.LBL_SALESORDER);
                    break;
                default:
                    break;
            }

            Application.Current.Properties["UNTACCS"] = isUnit;

            // Stored under "ITMPG" as well as being added as the second tab.
            var itemsPage = new pgSlipItems();
            Application.Current.Properties["ITMPG"] = itemsPage;

            Children.Add(new pgSlipHeader());
            Children.Add(itemsPage);
            Children.Add(new pgSlipTotals());
        }

        /// <summary>
        /// Builds a new slip with a fresh GUID for the "CST" customer. It chooses the billing and
        /// dispatch accounts, dates, payment method, VAT mode and maturity flags, then stores the
        /// slip under "SLIP" with fresh discount types under "IDFS".
        /// </summary>
        private void CreateSlip(enumSlipType type)
        {
            NSCurrAcc currAcc = (NSCurrAcc)Application.Current.Properties["CST"];
            NSProductSlip newSlip = new NSProductSlip(type);
            newSlip.IsNew = true;
            newSlip.HasCustomLineData = AppVALVIVIO.odService.IsRecordExists("MDW", "ViewOID = -1");
            newSlip.HasCustomLineData2 = !(string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("P2300")));
            newSlip.OID = Guid.NewGuid().ToString();
            string accCode = currAcc.Code;


            // With P0980 set, or when there is no distributor main customer, the customer is
            // billed and its reloaded record becomes the dispatch account. Otherwise the main
            // customer is billed, the current customer receives the goods and a warning is shown.
            // accCode stays the current customer's code in every case.
            if (Core.Helpers.ParamHelper.GetBoolParameterValue("P0980"))
            {
                newSlip.CurrAcc = currAcc;
                newSlip.DispatchCurrAcc = AppVALVIVIO.odService.GetCurrAcc(currAcc.OID);
            }
            else if (currAcc.DistributorMainCustomer != null)
            {
                newSlip.CurrAcc = AppVALVIVIO.odService.GetCurrAcc(((int)currAcc.DistributorMainCustomer));
                newSlip.DispatchCurrAcc = currAcc;
                accCode = currAcc.Code;
                (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                    Data = Resx.AppLocalization.MSG_CURRACCCHANGED
                });
            }
            else
            {
                newSlip.CurrAcc = currAcc;
                newSlip.DispatchCurrAcc = AppVALVIVIO.odService.GetCurrAcc(currAcc.OID);
            }

            // Defaults to today with DueDay 1. A DefaultDueDay of 30, for example, gives today +
            // 30 and DueDay 30.
            newSlip.DueDate = DateTime.Today;
            newSlip.ShipToDate = DateTime.Today;
            newSlip.DueDay = 1;

            if (newSlip.CurrAcc.DefaultDueDay != null)
            {
                newSlip.DueDate = DateTime.Today.AddDays(newSlip.CurrAcc.DefaultDueDay.Value);
                newSlip.DueDay = newSlip.CurrAcc.DefaultDueDay.Value;
            }

            #region GALDAVIK PUAN
            if (!string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("BTTPOINTURL")))
            {
                try
                {
                    newSlip.HasPoints = AppVALVIVIO.restServiceManager.Custom_GALDAVIK_GetPoint(accCode, Core.Helpers.ParamHelper.GetStringParameterValue("BTTPOINTURL"));
                }
                catch (Exception)
                {
                    throw new Exception("Müşteri puanı alınamadı!");
                } 
            }
            #endregion

            #region GALDAVIK SEVK TARİHİ
            if (!string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("BTTSHIPMENTURL")))
            {
                try
                {
                    // When configured, the shipment response overrides ShipToDate, DueDate and
                    // DocumentNo.
                    var shipmentDate = AppVALVIVIO.restServiceManager.Custom_GALDAVIK_GetShipmentDate(accCode, Core.Helpers.ParamHelper.GetStringParameterValue("BTTSHIPMENTURL"));
                    newSlip.ShipToDate = shipmentDate.SevkTarihi;
                    newSlip.DueDate = shipmentDate.G2MSevkTarihi;
                    newSlip.DocumentNo = shipmentDate.G2MDepoKodu;
                }
                catch (Exception)
                {
                    throw new Exception("Müşteri Sevk Tarihi alınamadı!");
                } 
            }

            // Runs after the shipment lookup and overrides its DueDate when it applies. On
            // Saturday it always sets today + 2; on other days it does so once the time reaches
            // the BTTVDCMT+2HH hour and BTTVDCMT+2MM minute. With 15 and 30, a time of 15:45 or
            // 16:10 gives +2, while 15:10 or 14:59 keeps the earlier values.
            if (Core.Helpers.ParamHelper.GetBoolParameterValue("BTTVDCMT+2"))
            {
                if (DateTime.Today.DayOfWeek == DayOfWeek.Saturday)
                {
                    newSlip.DueDate = DateTime.Today.AddDays(2);
                    newSlip.DueDay = 2;
                }
                else
                {
                    if (DateTime.Now.Hour >= Core.Helpers.ParamHelper.GetIntParameterValue("BTTVDCMT+2HH"))
                    {
                        if (DateTime.Now.Hour == Core.Helpers.ParamHelper.GetIntParameterValue("BTTVDCMT+2HH"))
                        {
                            if (DateTime.Now.Minute >= Core.Helpers.ParamHelper.GetIntParameterValue("BTTVDCMT+2MM"))
                            {
                                newSlip.DueDate = DateTime.Today.AddDays(2);
                                newSlip.DueDay = 2;
                            }
                        }
                        else if (DateTime.Now.Hour != Core.Helpers.ParamHelper.GetIntParameterValue("BTTVDCMT+2HH"))
                        {
                            newSlip.DueDate = DateTime.Today.AddDays(2);
                            newSlip.DueDay = 2;
                        }
                    }
                }
            }


            #endregion

            //Ödeme Şekli
            if (newSlip.Type == enumSlipType.SalesOrder)
            {
                newSlip.PaymentMethod = newSlip.CurrAcc.DefaultPaymentMethod;
                newSlip.PaymentMethodIndex = (int)newSlip.PaymentMethod;

            }
            else
            {
                newSlip.PaymentMethod = newSlip.CurrAcc.DefaultPaymentMethod;
                newSlip.PaymentMethodIndex = (int)newSlip.PaymentMethod;
            }

            newSlip.HasRiskIssue = false;
            newSlip.IssueRiskMessage = null;

            newSlip.HasMaturityIssue = false;
            newSlip.IssueMaturityMessage = null;

            // The maturity warning comes from the shared SLMATISS and SLMATISSMSG entries; the
            // risk flags always start cleared.
            if (Application.Current.Properties["SLMATISS"] != null && Convert.ToBoolean(Application.Current.Properties["SLMATISS"]))
            {
                newSlip.HasMaturityIssue = true;
                newSlip.IssueMaturityMessage = Convert.ToString(Application.Current.Properties["SLMATISSMSG"]);
            }

            // VAT counts as included when the order parameter or the invoice/waybill parameter,
            // chosen by type, equals "02".
            newSlip.IsVATIncluded = Core.Helpers.ParamHelper.GetStringParameterValue(newSlip.Type == enumSlipType.SalesOrder ? Core.Helpers.ParamHelper.PRM_ORDERSLIPVATTYPE : Core.Helpers.ParamHelper.PRM_INVWYBILLVATTYPE) == "02";

            newSlip.Items = new System.Collections.Generic.List<NSProductTransaction>();

            Application.Current.Properties["IDFS"] = AppVALVIVIO.odService.GetItemDiscountTypes();
            // The constructor reads "SLIP" right after this method returns.
            Application.Current.Properties["SLIP"] = newSlip;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}

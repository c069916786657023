using mobileNSCoreLib.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using teltaRia.Core.Data;

namespace teltaRia.Pages
{
    /// <summary>
    /// Tabbed page for one slip: header (left out for HotSaleLoadingRequest), items and totals. The
    /// tabs share state through Application.Current.Properties keys such as "SLIP", "PRFL",
    /// "UNTACCS" and "WHAMNT".
    /// </summary>
    public class pgWMSSlip : Xamarin.Forms.TabbedPage
    {
        public pgWMSSlip(enumSlipType type, NSProductSlip slip)
        {
            npProductFilter ivMode = Application.Current.Properties["PRFL"] as npProductFilter;

            // The filter is made once and stored, so later pages and later slips reuse the same
            // instance.
            if (ivMode == null) { ivMode = new npProductFilter(); Application.Current.Properties["PRFL"] = ivMode; }

            //WMS için param kontrolü
            if (ParamHelper.GetBoolParameterValue("P0946"))
            {
                // An existing slip also forces the Items filter below, whatever P0946 says.
                ivMode.ProductFilterType = enumProductFilterType.Items;
            }

            // This is set on every construction, even when nothing in the filter was changed.
            ivMode.IsChanged = true;

            // Açılacak sayfanın tipine göre sayfanın titlı set edilir.
            if (type == enumSlipType.SalesOrder) { Title = AppLocalization.LBL_SALESORDER; }
            else if (type == enumSlipType.SalesInvoice) { Title = AppLocalization.LBL_SALESINVOICE; }
            else if (type == enumSlipType.SalesDispatch) { Title = AppLocalization.LBL_SALESWAYBILL; }
            else if (type == enumSlipType.SalesReturnDispatch) { Title = AppLocalization.LBL_SALESRETURNWAYBILL; }
            else if (type == enumSlipType.SalesReturnInvoice) { Title = AppLocalization.LBL_SALESRETURNINVOICE; }
            else if (type == enumSlipType.PurchaseInvoice) { Title = AppLocalization.LBL_GOODSRECEIPT_INV; }
            else if (type == enumSlipType.PurchaseWaybill) { Title = AppLocalization.LBL_GOODSRECEIPT_WB; }
            else if (type == enumSlipType.PurchaseReturnInvoice) { Title = AppLocalization.LBL_PURCHASERETURNINVOCE; }
            else if (type == enumSlipType.PurchaseReturnWaybill) { Title = AppLocalization.LBL_PURCHASERETURNWAYBILL; }
            else if (type == enumSlipType.HotSaleLoadingRequest) { Title = AppLocalization.LBL_HOTSALELOADINGREQUEST; }
            else if (type == enumSlipType.WarehouseIssue) { Title = AppLocalization.LBL_WAREHOUSEISSUE; }
            else if (type == enumSlipType.WarehouseReceive) { Title = AppLocalization.LBL_WAREHOUSERECEIVE; }
            else if (type == enumSlipType.WarehouseTransfer) { Title = AppLocalization.LBL_WAREHOUSETRANSFER; }
            else if (type == enumSlipType.CycleCountSlip) { Title = AppLocalization.LBL_CYCLECOUNTING; }

            // Icon'u sıfırla.
            Icon = null;

            // Cleared so that a value left by an earlier slip does not carry into this one.
            Application.Current.Properties["WMSOITMS"] = null;

            // A slip passed in is treated as existing and stored as is. With null, a new empty
            // slip is made and stored under "SLIP".
            if (slip != null)
            {
                Application.Current.Properties["IDFS"] = AppVALVIVIO.odService.GetItemDiscountTypes();

                // Sipariş giriş listesindeki bir fiş ise buraya gelcektir.
                slip.IsNew = false;
                Application.Current.Properties["SLIP"] = slip;

                // Ürün filtre stokta göre olacak.
                ivMode.ProductFilterType = enumProductFilterType.Items;
            }
            else
            {
                // Boş bir fiş oluştur.
                CreateSlip(type);
            }

            // Aktif fiş nesnesi global ortamdan çağırılır.
            NSProductSlip c = Application.Current.Properties["SLIP"] as NSProductSlip;


            // 1 numaralı şablon fiş tipleri (fatura, irsaliye & dahil adetleri)
            bool bUnitsEditable = false;
            // The first matching branch wins. SalesReturnInvoice matches the second branch, so it
            // uses PRM_INVWYBILLUNITEDIT, and the return-unit parameter applies only to purchase
            // returns.
            if (type == enumSlipType.PurchaseInvoice || type == enumSlipType.PurchaseWaybill ||
               type == enumSlipType.WarehouseIssue || type == enumSlipType.HotSaleLoadingRequest || type == enumSlipType.WarehouseReceive || type == enumSlipType.WarehouseTransfer || type == enumSlipType.CycleCountSlip)
            { bUnitsEditable = ParamHelper.GetBoolParameterValue(ParamHelper.PRM_INVWYBILLUNITEDIT); }
            // 4 numaralı şablon fiş tipleri (irsaliye & fatura) & 2 numaralı şablon fiş tipleri (irsaliye & fatura)
            else if (type == enumSlipType.SalesInvoice || type == enumSlipType.SalesDispatch ||
                type == enumSlipType.SalesReturnDispatch || type == enumSlipType.SalesReturnInvoice)
            {
                bUnitsEditable = ParamHelper.GetBoolParameterValue(ParamHelper.PRM_INVWYBILLUNITEDIT);
                // For a new slip, c.OID is the GUID just made in CreateSlip.
                List<tProductBalance> li = AppVALVIVIO.odService.GetWarehouseTotalBalance(c.OID);

                Application.Current.Properties["WHAMNT"] = li;
            }
            // 3 numaralı şablon fiş tipi (sipariş)
            else if (type == enumSlipType.SalesOrder)
            { bUnitsEditable = ParamHelper.GetBoolParameterValue(ParamHelper.PRM_ORDERSLIPUNITEDIT); }
            // 5 numaralı şablon fiş tipi (iade fatura & irsaliye)
            else if (type == enumSlipType.SalesReturnInvoice || type == enumSlipType.PurchaseReturnInvoice ||
                type == enumSlipType.PurchaseReturnWaybill)
            { bUnitsEditable = ParamHelper.GetBoolParameterValue(ParamHelper.PRM_RETURNUNITEDIT); }


            // Fiş adetlerin düzenlenebilir olduğu bakiyesinin olup olmadığını belli et.
            Application.Current.Properties["UNTACCS"] = bUnitsEditable;


            // Fiş ürün sayfası
            pgWMSSlipItems ivItemsPage = new pgWMSSlipItems();

            // Aktif sayfayı first page objesine kaydediyoruz.
            Application.Current.Properties["ITMPG"] = ivItemsPage;

            // Sıcak satışta fiş detay bilgilerinin doldurulmasına gerek yok.
            if (type != enumSlipType.HotSaleLoadingRequest)
            {
                // Fiş başlık bilgilerinin olduğu sayfa.
                Children.Add(new pgWMSSlipHeader());
            }
            //Default Hareket deposunu set ediyoruz.
            string s = ParamHelper.GetStringParameterValue("P0100");

            // The default warehouse applies to existing slips too, replacing theirs. If P0100 is
            // empty or names no known warehouse, c.Warehouse is left unchanged.
            if (!string.IsNullOrEmpty(s))
            {
                npIDName ws = AppVALVIVIO.odService.GetWarehouse(s);
                if (ws != null) { c.Warehouse = ws.OID; }
            }


            // Fiş ürünlerinin olduğu sayfa.
            Children.Add(ivItemsPage);

            // Fiş totallerinin olduğu sayfa.
            Children.Add(new pgWMSSlipTotals());
        }

        /// <summary>
        /// Fiş oluşturma method'u
        /// </summary>
        /// <param name="type">enumslipType</param>
        void CreateSlip(enumSlipType type)
        {
            // Fiş oluşturuluyor.
            NSProductSlip ivSlipData = new NSProductSlip(type);

            // İçerisindeki bazı mecburiyetler
            ivSlipData.IsNew = true;
            // A fresh GUID per slip, so two new slips never share an OID.
            ivSlipData.OID = Guid.NewGuid().ToString();
            ivSlipData.DueDate = DateTime.Today;
            // Defaults to due today with a due-day count of 1, and no risk or maturity issue.
            ivSlipData.DueDay = 1;
            ivSlipData.HasRiskIssue = false;
            ivSlipData.IssueRiskMessage = null;
            ivSlipData.HasMaturityIssue = false;
            ivSlipData.IssueMaturityMessage = null;
            // The VAT assignment below counts as VAT-included only for the exact value "02". Order
            // slips read PRM_ORDERSLIPVATTYPE and all other types read PRM_INVWYBILLVATTYPE.
            ivSlipData.IsWMS = true;

            // Fişin KDV'li olup olmadığını set ediyoruz.
            ivSlipData.IsVATIncluded = ParamHelper.GetStringParameterValue(ivSlipData.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPVATTYPE : ParamHelper.PRM_INVWYBILLVATTYPE) == "02" ? true : false;

            // Fiş kalemlerinin listesinin new'leniyor.
            ivSlipData.Items = new List<NSProductTransaction>();

            // Discount type id'leri
            Application.Current.Properties["IDFS"] = AppVALVIVIO.odService.GetItemDiscountTypes();

            // Oluşturulan fiş nesnesi global ortama kaydediliyor.
            Application.Current.Properties["SLIP"] = ivSlipData;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}

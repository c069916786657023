namespace teltaRia.Core.Objects
{
    /// <summary>
    /// Values are banded: warehouse 0–2, sales invoices 10s, purchase invoices 20s, waybills 30s,
    /// then shipping, orders and demands from 80.
    /// </summary>
    public enum enumProductTransactionType
    {
        /// <summary>
        /// Ambar Cikis
        /// </summary>
        WarehouseIssue = 0,

        /// <summary>
        /// Ambar Giris
        /// </summary>
        WarehouseReceive = 1,

        /// <summary>
        /// Ambar Transferi
        /// </summary>
        WarehouseTransfer = 2,

        /// <summary>
        /// Satis Faturasi
        /// </summary>
        SalesInvoice = 10,

        /// <summary>
        /// Servis Satis Faturasi
        /// </summary>
        ServiceSalesInvoice = 11,

        /// <summary>
        /// Satis Iade Faturasi
        /// </summary>
        SalesReturnInvoice = 12,


        /// <summary>
        /// Alis Faturasi
        /// </summary>
        PurchaseInvoice = 20,

        /// <summary>
        /// Servis Alis Faturasi
        /// </summary>
        ServicePurchaseInvoice = 21,

        /// <summary>
        /// Alis Iade Faturasi
        /// </summary>
        PurchaseReturnInvoice = 22,


        /// <summary>
        /// Satis Irsaliyesi
        /// </summary>
        SalesWaybill = 30, 

        /// <summary>
        /// Satis Iade Irsaliyesi
        /// </summary>
        SalesReturnWaybill = 31, 

        /// <summary>
        /// Alis Irsaliyesi
        /// </summary>
        PurchaseWaybill = 32,

        /// <summary>
        /// Closes the 30–33 waybill band.
        /// </summary>
        PurchaseReturnWaybill = 33, 


        /// <summary>
        /// Sevk Irsaliyesi
        /// </summary>
        ShippingOrder = 80,       

        /// <summary>
        /// Satis Siparisi
        /// </summary>
        SalesOrder = 110,
       
       
        /// <summary>
        /// Alis Siparisi
        /// </summary>
        PurchaseOrder = 120,


        /// <summary>
        /// Yukleme Talebi
        /// </summary>
        LoadingDemand = 130,


        /// <summary>
        /// Iade Talebi
        /// </summary>
        ReturnDemand = 140
    }
}

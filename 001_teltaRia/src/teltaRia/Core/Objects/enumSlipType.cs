namespace teltaRia.Core.Objects
{
    public enum enumSlipType
    {
        WarehouseIssue = 0, // Ambar Sarf Fisi
        WarehouseReceive = 1, // Ambar Giris Fisi
        WarehouseTransfer = 2, // Ambar Transfer

        SalesOrder = 110, //Satis Siparisi    
        SalesInvoice = 10, // Satis Faturasi
        SalesDispatch = 30, // Satis Irsaliyesi    
        SalesReturnInvoice = 12, // Satis Iade Faturasi
        SalesReturnDispatch = 31, // Satis Iade Irsaliyesi
        DispatchOrder = 100, //Sevk Irsaliyesi

        PurchaseInvoice = 20, // Alis Faturasi
        PurchaseReturnInvoice = 22, // Alis Iade Faturasi
        PurchaseWaybill = 32, // Alis Irsaliyesi
        PurchaseReturnWaybill = 33, // Alis Iade Irsaliyesi

        CycleCountSlip = 300,  // Sayim Fisi


        HotSaleLoadingRequest = 310,          // Sicak Satis Yukleme Talebi
        OneToOneExchange = 400,               // Birebir Teslimat
        InOutSlip = 3,
        CheckReceiptReturn = 4,
        ProductionEntryFromOrder = 5,
        WarehouseDispatch = 6,
        Empty = 7,
    }
}

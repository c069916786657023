/*
 * Report identifiers with fixed, non-contiguous values. Summaries sit around 98 to 106, account
 * and invoice reports at 121 to 127, and dispatch and sales reports in the 200s. Custom is 1000,
 * and shipping items and previous purchases are 2000 and above.
 */
namespace teltaRia.Pages
{
    public enum enumReport
    {
        DocumentSummary = 98,
        CollectionSummary = 100,
        OrderSummary = 101,
        SlipItems = 102,
        PriceList = 103,
        WHBalance = 104,
        SHBalance = 105,
        WHBalanceVehicle = 106,
        CurrAccTransaction = 121,
        Invoices = 122,
        InvoiceItems = 123,
        POrders = 126,
        POrderItems = 127,
        /// <summary>
        /// These are declared after 126 and 127 but numbered 124 and 125, so the value identifies a
        /// report, not its position.
        /// </summary>
        UnclosedTransactions = 124,
        UnclosedTransactionsWhole = 125,
        DispatchOrder = 200,
        SalesSummary = 201,
        OrderItemSummary = 250,
        SalesItemSummary = 255,
        ProdutSlipItems = 260,
        PriceListCategory = 265,
        AVList = 270,
        Custom = 1000,
        ShippingItem = 2000,
        PreviousPurchases = 2010
    }
}

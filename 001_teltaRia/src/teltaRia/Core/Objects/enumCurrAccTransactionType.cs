/*
 * CurrAcc transaction kinds grouped by numeric block. Low values cover opening, statements, card
 * slips and remittance. The 50s are sales invoices, the 60s sales waybills, the 70s purchase
 * invoices and the 80s purchase waybills. The 150s are cash, the 160s notes, the 180s checks and
 * the 200s bank, with 255 for other.
 */
namespace teltaRia.Core.Objects
{
    public enum enumCurrAccTransactionType
    {
        Opening = 0,
        Statement = 1,

        CreditCardSlip = 2,
        CompanyCreditCardSlip = 3,
        Remittance = 4,
        SalesInvoice = 50,
        SalesReturnInvoice = 51,
        ServiceSalesInvoice = 52,
        SalesWaybill = 60,
        SalesReturnWaybill = 61,

        PurchaseInvoice = 70,
        PurchaseReturnInvoice = 71,
        ServicePurchaseInvoice = 72,
        PurchaseWaybill = 80,
        PurchaseReturnWaybill = 81,


        CashARAPCollection = 150,
        CashARAPPayment = 151,

        PNotesReceived = 161,
        PNoteIssued = 162,

        ChecksReceived = 181,
        CheckIssued = 182,

        BankEft = 201,
        BankTransfer = 202,

        Other = 255
    }
}

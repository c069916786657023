/*
 * Slip payment methods: cash, or payable either plainly or by card, checks, notes or cash.
 */
namespace teltaRia.Core.Objects
{
    public enum enumProductSlipPaymentMethod
    {
        Cash = 0,
        Payable = 1,
        PayableCreditCard = 2,
        PayableChecks = 3,
        PayablePNotes = 4,
        PayableCash = 5
    }
}

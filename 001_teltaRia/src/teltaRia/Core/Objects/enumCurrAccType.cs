/*
 * CurrAcc kinds numbered 0 to 5, with PotentialCustomer added as six.
 */
namespace teltaRia.Core.Objects
{
    public enum enumCurrAccType
    {
        Customer = 0,
        Supplier = 1,
        Wholesaler = 2,
        Producer = 3,
        ShippingPoint = 4,
        Other = 5,

        PotentialCustomer = 6,
    }
}

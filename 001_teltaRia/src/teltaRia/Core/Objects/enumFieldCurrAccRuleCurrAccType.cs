/*
 * CurrAcc types a field rule covers: all, customer, potential customer or none.
 */
namespace teltaRia.Core.Objects
{
    public enum enumFieldCurrAccRuleCurrAccType
    {
        All = 0,
        Customer = 1,
        PotentialCustomer = 10,
        None = 100
    }
}

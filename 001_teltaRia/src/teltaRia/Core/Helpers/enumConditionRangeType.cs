/*
 * Condition range kinds, where Amount is an alias of Quantity and both are zero.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumConditionRangeType
    {
        Quantity = 0,
        Kind = 1,
        GrossTotal = 2,
        NetTotal = 3,
        GrandTotal = 4,
        DiscountCheck = 5,
        Amount = 0
    }
}

/*
 * Unit choices for conditions, from the used unit through Unit1 to Unit3.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumConditionUnit
    {
        UsedUnit = 0,
        BaseUnit = 1,
        SalesUnit = 2,
        PriceUnit = 3,
        Unit1 = 4,
        Unit2 = 5,
        Unit3 = 6
    }
}

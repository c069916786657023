/*
 * Settlement method, with Aging as zero and Manuel as one.
 */
namespace teltaRia.Core.Objects
{
    public enum enumCurrAccSettlementType
    {
        Aging = 0,
        Manuel = 1
    }
}

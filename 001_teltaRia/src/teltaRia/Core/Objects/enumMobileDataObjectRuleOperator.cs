/*
 * Comparison operators for rules, numbered 0 to 6, including emptiness and Between checks.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileDataObjectRuleOperator
    {
        Equal = 0,
        NotEqual = 1,
        Empty = 2,
        NotEmpty = 3,
        Between = 4,
        BiggerThan = 5,
        SmallerThan = 6,
    }
}

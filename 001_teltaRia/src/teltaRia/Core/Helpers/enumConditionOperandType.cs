/*
 * Logical joiner for conditions, with And as zero and Or as one.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumConditionOperandType
    {
        And = 0,
        Or = 1
    }
}

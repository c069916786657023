/*
 * Source of a rule value: a property or a custom value.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileDataObjectPropertyRuleSourceValue
    {
        Property = 0,
        CustomValue = 1
    }
}

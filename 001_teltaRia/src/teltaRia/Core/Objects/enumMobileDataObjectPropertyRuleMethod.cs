/*
 * Rule methods, where Required sits at ten, apart from ValueCheck and Validation.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileDataObjectPropertyRuleMethod
    {
        ValueCheck = 0,
        Required = 10,
        Validation = 1,
    }
}

/*
 * Actions a rule can take, where ShowMessage is two even though it is declared after ten through
 * 35.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileDataObjectRuleAction
    {
        Warn = 0,
        Abort = 1,
        DisableControl = 10,
        IsMandatory = 20,
        AssingFieldValue = 30,
        VerifyValue = 32,
        RefreshLookup = 35,
        ShowMessage = 2,
    }
}

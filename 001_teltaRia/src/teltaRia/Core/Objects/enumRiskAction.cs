/*
 * Risk actions numbered 0 to 5, from Proceed through Block to NonControl.
 */
namespace teltaRia.Core.Objects
{
    public enum enumRiskAction
    {
        Proceed = 0,
        WarnUser = 1,
        Block = 2,
        None = 3,
        NoMaturity = 4,
        NonControl = 5,
    }
}

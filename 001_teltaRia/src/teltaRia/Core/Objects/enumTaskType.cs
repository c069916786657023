/*
 * Task kinds, where OutletTask aliases Visit at ten and General is zero.
 */
namespace teltaRia.Core.Objects
{
    public enum enumTaskType
    {
        General = 0,
        Visit = 10,
        OutletTask = 10,
    }
}

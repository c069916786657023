/*
 * Task states numbered 0 to 4, from waiting to cancelled.
 */
namespace teltaRia.Core.Objects
{
    public enum enumTaskStatus
    {
        Waiting = 0,
        Completed = 1,
        Unresolved = 2,
        Scheduled = 3,
        Cancelled = 4,
    }
}

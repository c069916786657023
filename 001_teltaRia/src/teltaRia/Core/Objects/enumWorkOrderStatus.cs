/*
 * Work order states with gaps between them, where Resolved, Unresolved and Closed sit at 100 to
 * 102.
 */
namespace teltaRia.Core.Objects
{
    public enum enumWorkOrderStatus
    {
        Waiting = 0,
        Assigned = 5,
        InProcess = 10,
        FollowUp = 15,
        Resolved = 100,
        Unresolved = 101,
        Closed = 102,
    }
}

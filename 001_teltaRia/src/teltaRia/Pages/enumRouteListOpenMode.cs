/*
 * Modes for opening the route list, numbered 0 to 4 from Sfa to WorkOrder.
 */
namespace teltaRia.Pages
{
    public enum enumRouteListOpenMode
    {
        Sfa = 0,
        ServiceDesk = 1,
        PendingDispatches = 2,
        Common = 3,
        WorkOrder = 4
    }
}

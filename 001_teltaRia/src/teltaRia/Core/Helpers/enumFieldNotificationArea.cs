/*
 * Points at which a field notification can apply, where All is -1, outside the event values.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumFieldNotificationArea
    {
        OnStart = 0,
        OnVisitStart = 1,
        OnVisitEnd = 2,
        OnSalesOrder = 10,
        OnSalesInvoice = 11,
        OnReturn = 12,
        OnCollection = 15,
        OnRouteList = 20,
        All = -1,
    }
}

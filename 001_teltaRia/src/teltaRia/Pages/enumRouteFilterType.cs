/*
 * Route list filters: abroad, in route, nearby, route day or new points.
 */
namespace teltaRia.Pages
{
    public enum enumRouteFilterType
    {
        Abroad = 0,
        InRoute = 1,
        Nearby = 2,
        RouteDay = 3,
        NewPoints = 4
    }
}

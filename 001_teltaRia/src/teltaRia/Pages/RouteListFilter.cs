/*
 * Holds the route list's filter and sort settings: search text, filter and sort types, a
 * not-visited flag, route date, route day and service group.
 */
using System;

namespace teltaRia.Pages
{
    public class RouteListFilter
    {
        public string SearchBarText { get; set; }
        public enumRouteFilterType FilterType { get; set; }
        public enumRouteSortType SortType { get; set; }
        public bool IsNotVisited { get; set; }
        public DateTime RouteDate { get; set; }

        public int RouteDay { get; set; }

        public string ServiceGroup { get; set; }
    }
}

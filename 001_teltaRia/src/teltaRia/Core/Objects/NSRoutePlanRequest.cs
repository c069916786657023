using System;

namespace teltaRia.Core.Objects
{
    public class NSRoutePlanRequest
    {
        public DateTime RequestTime { get; set; }
        // the row of pgRouteRequestList: the back office sends these texts with the request
        public string CurrAccName { get; set; }
        public string RouteDefName { get; set; }
        public string FormattedRequestTime { get; set; }
        public string FormattedDuration { get; set; }
        public string StatusImage { get; set; }
        public bool IsMandatory { get; set; }
    }
}

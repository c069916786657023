using System;

namespace teltaRia.Core.Objects
{
    public class raRoutePlanRequest
    {
        public int CurrentAccount { get; set; }
        public int Priority { get; set; }
        public int RequestType { get; set; }
        public int RouteDef { get; set; }
    }
}

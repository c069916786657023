using System;

namespace teltaRia.Core.Objects
{
    public class NSRoutePlanRequest
    {
        public DateTime RequestTime { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class NSApiError
    {
        public string Message { get; set; }
    }
}

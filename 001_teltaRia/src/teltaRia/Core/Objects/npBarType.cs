using System;

namespace teltaRia.Core.Objects
{
    public class npBarType
    {
        public string Criteria { get; set; }
        public string BTypeStr { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raFieldMDODataSign
    {
        public string ControlID { get; set; }
        public string Data { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class raFieldMDODataPhoto
    {
        public string Data { get; set; }
        public string MemberID { get; set; }
    }
}

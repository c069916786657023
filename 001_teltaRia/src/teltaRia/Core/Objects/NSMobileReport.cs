using System;

namespace teltaRia.Core.Objects
{
    public class NSMobileReport
    {
        public string Title { get; set; }
        public string Oid { get; set; }
        public int Type { get; set; }
        public string Script { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class npTabAndProperty
    {
        public npMDOLayoutViewItem PropertyLayout { get; set; }
        public npMDOLayoutViewItem Tab { get; set; }
    }
}

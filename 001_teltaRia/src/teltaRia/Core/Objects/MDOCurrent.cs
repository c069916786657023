using System;

namespace teltaRia.Core.Objects
{
    public class MDOCurrent
    {
        public npMDOProperty CurrentProperty { get; set; }
        public MDOData CurrentData { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class rpCollectionSummaryModel
    {
        public List<object> Data { get; set; } = new List<object>();
    }
}

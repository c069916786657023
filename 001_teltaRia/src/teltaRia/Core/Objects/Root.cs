using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class Root
    {
        public List<Prediction> predictions { get; set; } = new List<Prediction>();
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class Prediction
    {
        public string tagName { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class NSProductItemAddFieldValues
    {
        public double Value { get; set; }
        public enumDataType DataType { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class NSProductItemAddFieldValues
    {
        public object Value { get; set; }
        public int DataType { get; set; }
        public int AdditionalField { get; set; }
    }
}

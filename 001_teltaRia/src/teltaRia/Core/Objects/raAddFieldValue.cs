using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raAddFieldValue
    {
        public int AdditionalField { get; set; }
        public List<int> SelectedItems { get; set; } = new List<int>();
        public bool? BoolValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public double? DoubleValue { get; set; }
        public int? IntegerValue { get; set; }
        public int? ItemValue { get; set; }
        public string StringValue { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSAddFieldValue
    {
        public NSCompany Item { get; set; }
        public string StringValue { get; set; }
        public double IntegerValue { get; set; }
        public int AdditionalField { get; set; }
        public int DataType { get; set; }
        public bool BoolValue { get; set; }
        public double DateTimeValue { get; set; }
        public double DoubleValue { get; set; }
        public string Items { get; set; }
        public string Caption { get; set; }
        public List<npIDName> SelectedItems { get; set; }
        public bool IsUsedOnForm { get; set; }
    }
}

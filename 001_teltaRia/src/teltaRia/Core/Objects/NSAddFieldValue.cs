using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSAddFieldValue
    {
        public npIDName Item { get; set; }
        public string StringValue { get; set; }
        public int IntegerValue { get; set; }
        public int AdditionalField { get; set; }
        public int DataType { get; set; }
        public bool BoolValue { get; set; }
        public DateTime DateTimeValue { get; set; }
        public double DoubleValue { get; set; }
        public List<npIDName> Items { get; set; } = new List<npIDName>();
        public string Caption { get; set; }
        public List<npIDName> SelectedItems { get; set; } = new List<npIDName>();
        public bool IsUsedOnForm { get; set; }
        public string Code { get; set; }
        public string FieldName { get; set; }
        // the item list of a list field: its AddFieldItems rows are those of this additional field
        public object ClassObject
        {
            get { return AdditionalField; }
        }
    }
}

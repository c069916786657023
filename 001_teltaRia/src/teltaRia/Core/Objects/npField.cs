using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class npField
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public int DataType { get; set; }
        public List<npIDName> Items { get; set; } = new List<npIDName>();
        public int IntegerValue { get; set; }
        public npIDName Item { get; set; }
        public bool BoolValue { get; set; }
        public object ClassObject { get; set; }
        public string Code { get; set; }
        public bool IsUsedOnForm { get; set; }
        public string StringValue { get; set; }
    }
}

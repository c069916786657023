using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class npField
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public int DataType { get; set; }
        public List<object> Items { get; set; } = new List<object>();
        public int IntegerValue { get; set; }
        public string Item { get; set; }
        public bool BoolValue { get; set; }
        public string ClassObject { get; set; }
        public string Code { get; set; }
        public bool IsUsedOnForm { get; set; }
        public string StringValue { get; set; }
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public class NSTaskData
    {
        public string Caption { get; set; }
        public enumTaskDataType DataType { get; set; }
        public int? OID { get; set; }
        public NSTask Task { get; set; }
        public enumTaskDataVisibility Visibility { get; set; }
        public bool RowVisibility { get; set; }
        public bool HasTextValue { get { return DataType == enumTaskDataType.Text; } }
        public bool HasNumericValue { get { return DataType == enumTaskDataType.Numeric; } }
        public bool HasDateValue { get { return DataType == enumTaskDataType.DateTime; } }
    }
}

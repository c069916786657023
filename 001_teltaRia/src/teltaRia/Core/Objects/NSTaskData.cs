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
    }
}

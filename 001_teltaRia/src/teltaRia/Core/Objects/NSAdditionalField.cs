using System;

namespace teltaRia.Core.Objects
{
    public class NSAdditionalField
    {
        public int OID { get; set; }
        public int DataTypeInt { get; set; }
        public AdditionalFielDataType DataType { get; set; }
        public string Name { get; set; }
    }
}

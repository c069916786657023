using System;

namespace teltaRia.Core.Objects
{
    public enum enumDataType
    {
        BoolValue,
        DoubleValue,
        IntegerValue,
        ItemValue,
        StringValue,
        DateTimeValue
    }
}

using System;

namespace teltaRia.Core.Objects
{
    // compared with int values by its callers, so int constants rather than an enum
    public static class enumDataType
    {
        public const int BoolValue = 0;
        public const int IntegerValue = 1;
        public const int DoubleValue = 2;
        public const int StringValue = 3;
        public const int DateTimeValue = 4;
        public const int ItemValue = 5;
    }
}

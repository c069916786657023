using System;

namespace teltaRia.Core.Objects
{
    // compared with int values by its callers, so int constants rather than an enum
    public static class enumAddFieldType
    {
        public const int String = 3;
        public const int Item = 5;
    }
}

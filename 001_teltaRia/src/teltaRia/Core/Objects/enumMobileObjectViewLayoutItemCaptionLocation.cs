using System;

namespace teltaRia.Core.Objects
{
    // compared with int values by its callers, so int constants rather than an enum
    public static class enumMobileObjectViewLayoutItemCaptionLocation
    {
        public const int Left = 0;
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public enum enumMobileObjectViewLayoutItemCaptionLocation
    {
        Left
    }
}

using System;

namespace teltaRia.Core.Objects
{
    public enum enumLogMethod
    {
        Inner,
        Post,
        Pre
    }
}

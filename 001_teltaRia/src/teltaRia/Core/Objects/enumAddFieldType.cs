using System;

namespace teltaRia.Core.Objects
{
    public enum enumAddFieldType
    {
        Item,
        String
    }
}

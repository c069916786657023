using System;

namespace teltaRia.Core.Objects
{
    public enum enumNetworkStatus
    {
        Online
    }
}

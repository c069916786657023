using System;

namespace teltaRia.Core.Objects
{
    public class NSParameter
    {
    }
}

/*
 * Task data value types: text, check, numeric or date-time.
 */
using System;

namespace teltaRia.Core.Objects
{
    public enum enumTaskDataType //fieldtask
    {
        Text = 0,
        Check = 1,
        Numeric = 2,
        DateTime = 3
    }
}

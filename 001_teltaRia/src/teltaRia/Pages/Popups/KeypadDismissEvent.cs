using System;

namespace teltaRia.Pages.Popups
{
    public class KeypadDismissEvent : EventArgs
    {
        public KeypadDismissEvent(double value)
        {
            Value = value;
        }

        public double Value { get; private set; }
    }
}

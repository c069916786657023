using System;
using System.Diagnostics;

namespace teltaRia.Core.Helpers
{
    public class DebugHelper
    {
        // Writes the calling page method to the debug output (debug mode only).
        public void PageSourceTrace()
        {
            StackFrame frame = new StackFrame(1);
            var method = frame.GetMethod();
            Debug.WriteLine(string.Format("{0:HH:mm:ss.fff} {1}.{2}", DateTime.Now, method?.DeclaringType?.Name, method?.Name));
        }
    }
}

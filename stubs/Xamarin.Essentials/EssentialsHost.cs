// Stand-in for Xamarin.Essentials (not served): the phone's side, set by the device stand-in.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class EssentialsHost
    {
        // The current position fix; null = no fix.
        public static Func<Task<Location>> GetLocation { get; set; } = () => Task.FromResult<Location>(null);

        // Asks for a file ("CapturePhoto", "PickPhoto", "PickFile"); answers its full path, null = cancelled.
        public static Func<string, Task<string>> GetFile { get; set; } = kind => Task.FromResult<string>(null);

        // What Launcher, Browser and PhoneDialer opened, oldest first (lock it to read).
        public static List<string> Opened { get; } = new List<string>();

        internal static Task Open(string what)
        {
            lock (Opened)
            {
                Opened.Add(what);
            }
            return Task.CompletedTask;
        }
    }
}

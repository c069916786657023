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

        private static readonly List<string> opened = new List<string>();

        // What Launcher, Browser and PhoneDialer opened (uri, file path or "tel:" number), oldest first.
        public static string[] Opened
        {
            get
            {
                lock (opened)
                {
                    return opened.ToArray();
                }
            }
        }

        internal static Task Open(string what)
        {
            lock (opened)
            {
                opened.Add(what);
            }
            return Task.CompletedTask;
        }
    }
}

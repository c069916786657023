// Stand-in for Xamarin.Essentials (not served): Launcher, Browser and PhoneDialer only record what they open.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            return EssentialsHost.Open(uri.ToString());
        }

        public static Task OpenAsync(OpenFileRequest request)
        {
            return EssentialsHost.Open(request.File.FullPath);
        }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred
    }

    public static class Browser
    {
        public static Task OpenAsync(Uri uri)
        {
            return EssentialsHost.Open(uri.ToString());
        }

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            return EssentialsHost.Open(uri);
        }
    }

    public static class PhoneDialer
    {
        // Not in Xamarin.Essentials (Plugin.Messaging has it), but the app asks it of this class.
        public static bool CanMakePhoneCall
        {
            get { return true; }
        }

        public static void Open(string number)
        {
            EssentialsHost.Open("tel:" + number);
        }
    }
}

using Xamarin.Essentials;

namespace QualeTra.Helpers
{
    public static class DeviceDisplayHelper
    {
        // The screen's height in device-independent units.
        public static double DeviceHeight
        {
            get { return DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density; }
        }
    }
}

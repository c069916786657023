// Stand-in for Xamarin.Essentials (not served): DeviceDisplay describes the headless phone's screen (1280 pixels high at
// density 2: the 640 units the Xamarin.Forms stand-in lays out in).
namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo
        {
            get { return new DisplayInfo(1280, 2); }
        }
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double height, double density)
        {
            Height = height;
            Density = density;
        }

        public double Height { get; }

        public double Density { get; }
    }
}

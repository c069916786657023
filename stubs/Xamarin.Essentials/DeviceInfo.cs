// Stand-in for Xamarin.Essentials (not served): DeviceInfo describes the headless Android phone.
namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Model
        {
            get { return "Device stand-in"; }
        }

        public static string VersionString
        {
            get { return "10"; }
        }

        public static DevicePlatform Platform
        {
            get { return new DevicePlatform("Android"); }
        }

        public static DeviceIdiom Idiom
        {
            get { return new DeviceIdiom("Phone"); }
        }
    }

    public struct DevicePlatform
    {
        private readonly string name;

        internal DevicePlatform(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public struct DeviceIdiom
    {
        private readonly string name;

        internal DeviceIdiom(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }
}

// Stand-in for Mono.Android (Android.*/Java.*) (not served): the device's build information, set by the device stand-in.
namespace Android.OS
{
    public static class Build
    {
        public static string Serial { get; set; } = "unknown";
    }
}

// Stand-in for Mono.Android (Android.*/Java.*) (not served): the application context, activities and services of the device.
using Android.Content;

namespace Android.App
{
    public class Application : Context
    {
        private static readonly Application context = new Application();

        /// <summary>The device's data folder (set by the device stand-in); the printer file and the assets folder default to it.</summary>
        public static string DataFolder { get; set; } = "device-data";

        public static Context Context
        {
            get { return context; }
        }
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    public enum StartCommandFlags
    {
        None = 0
    }

    public class Service : Context
    {
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.NotSticky;
        }
    }
}

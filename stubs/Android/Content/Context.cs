// Stand-in for Mono.Android (Android.*/Java.*) (not served): Context; started activities are kept in a list the device prints.
using System.Collections.Generic;
using Android.App;
using Android.Content.Res;

namespace Android.Content
{
    public class Context
    {
        public const string NotificationService = "notification";
        public const string TelephonyService = "phone";

        private static readonly NotificationManager notificationManager = new NotificationManager();
        private static readonly Android.Telephony.TelephonyManager telephonyManager = new Android.Telephony.TelephonyManager();

        /// <summary>Every intent passed to StartActivity, in order (the device prints them, e.g. "shared file X").</summary>
        public static readonly List<Intent> StartedActivities = new List<Intent>();

        private readonly Resources resources = new Resources();
        private readonly AssetManager assets = new AssetManager();

        public Resources Resources
        {
            get { return resources; }
        }

        public AssetManager Assets
        {
            get { return assets; }
        }

        public ContentResolver ContentResolver
        {
            get { return ContentResolver.Instance; }
        }

        public string PackageName
        {
            get { return "com.dalbera.valvivio"; }
        }

        public object GetSystemService(string name)
        {
            if (name == TelephonyService)
            {
                return telephonyManager;
            }
            return name == NotificationService ? notificationManager : null;
        }

        // Android creates the service the intent names and hands it the start command.
        public void StartService(Intent intent)
        {
            Service service = (Service)System.Activator.CreateInstance(intent.Component);
            service.OnStartCommand(intent, StartCommandFlags.None, 1);
        }

        public void StartActivity(Intent intent)
        {
            lock (StartedActivities)
            {
                StartedActivities.Add(intent);
            }
        }
    }

    public class ContentResolver
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
    }
}

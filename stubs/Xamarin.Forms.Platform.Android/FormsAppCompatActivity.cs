// Stand-in for Xamarin.Forms.Platform.Android (not served): the activity that hosts a Forms application, driven by the device stand-in.
using Android.App;
using Android.OS;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Activity Context { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            Context = activity;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        public Application Application { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected void LoadApplication(Application application)
        {
            Application = application;
            application.SendStart();
        }

        // What Android calls on the activity; the device stand-in plays Android.
        public void SendCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public void SendPause()
        {
            Application.SendSleep();
        }

        public void SendResume()
        {
            Application.SendResume();
        }

        public bool SendBackPressed()
        {
            return Application.SendBackButtonPressed();
        }
    }
}

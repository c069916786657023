using Android.Content;
using Android.Telephony;
using teltaRia.Core.Utils;
using Application = Android.App.Application;
using Uri = Android.Net.Uri;

namespace teltaRia.Droid.Dependency
{
    public class PhoneDialer : IPhoneDialer
    {
        // Opens the phone's dialer with the number filled in; the person presses call.
        public bool Dial(string number)
        {
            Intent intent = new Intent(Intent.ActionDial, Uri.Parse("tel:" + number));
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
            return true;
        }

        public string GetPhoneIMEI()
        {
            TelephonyManager telephonyManager = (TelephonyManager)Application.Context.GetSystemService(Context.TelephonyService);
            return telephonyManager.DeviceId;
        }
    }
}

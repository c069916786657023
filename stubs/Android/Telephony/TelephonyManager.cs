// Stand-in for Mono.Android (Android.*/Java.*) (not served): the telephony service; the device stand-in has no modem, so its
// device id (the one the device stand-in sets as Android id) stands for the IMEI.
using Android.Provider;

namespace Android.Telephony
{
    public class TelephonyManager
    {
        public string DeviceId
        {
            get { return Settings.Secure.GetString(null, Settings.Secure.AndroidId); }
        }
    }
}

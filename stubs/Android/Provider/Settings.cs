// Stand-in for Mono.Android (Android.*/Java.*) (not served): the device's secure settings, filled by the device stand-in.
using System.Collections.Generic;
using Android.Content;

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

            public static string GetString(ContentResolver resolver, string name)
            {
                string value;
                return Values.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}

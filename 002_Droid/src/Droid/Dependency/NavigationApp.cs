using System.Globalization;
using Android.Content;
using teltaRia.Core.Utils;
using Application = Android.App.Application;
using Uri = Android.Net.Uri;

namespace teltaRia.Droid.Dependency
{
    public class NavigationApp : INavigationApp
    {
        // Hands the place to the phone's map app as a geo: link, with the name as the pin's label when hasTitle.
        public void Open(double latitude, double longitude, string name, bool hasTitle)
        {
            string location = latitude.ToString(CultureInfo.InvariantCulture) + "," + longitude.ToString(CultureInfo.InvariantCulture);
            string query = hasTitle && !string.IsNullOrEmpty(name) ? location + "(" + Uri.Encode(name) + ")" : location;
            Intent intent = new Intent(Intent.ActionView, Uri.Parse("geo:" + location + "?q=" + query));
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
        }
    }
}

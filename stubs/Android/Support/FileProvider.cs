// Stand-in for Mono.Android (Android.*/Java.*) (not served): Android.Support.V4.Content.FileProvider (Xamarin.Android.Support).
namespace Android.Support.V4.Content
{
    public class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
        {
            return new Android.Net.Uri("content://" + authority + "/" + System.IO.Path.GetFileName(file.Path), System.IO.Path.GetFullPath(file.Path));
        }
    }
}

/*
 * Opens the Android share chooser to send one file. The file path is turned into a content URI
 * through a fixed FileProvider authority, and the share intent grants receivers read access to
 * that URI. The MIME type is fixed. The returned task completes at once, without waiting for the
 * user's choice.
 */
using System.Threading.Tasks;
using Android.Content;
using Android.Support.V4.Content;
using Android.Widget;
using teltaRia.Core.Utils;
using Application = Android.App.Application;
using Uri = Android.Net.Uri;

namespace teltaRia.Droid.Dependency
{
    class ShareAndroid : IShare
    {
        private readonly Context context;

        public ShareAndroid()
        {
            this.context = Application.Context;
        }

        public Task Show(string title, string message, string filePath)
        {
            // The authority must match the provider declared in the app manifest, and the file
            // must lie in a path it exposes, otherwise GetUriForFile throws.
            Uri uri = FileProvider.GetUriForFile(this.context,
                "com.dalbera.valvivio.fileprovider", new Java.IO.File(filePath));

            string mimeType = "application/xlsx";


            Intent sendIntent = new Intent(Intent.ActionSend);
            sendIntent.PutExtra(Intent.ExtraStream, uri);
            sendIntent.PutExtra(Intent.ExtraText, string.Empty);
            sendIntent.PutExtra(Intent.ExtraSubject, message ?? string.Empty);
            sendIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
            sendIntent.SetType(mimeType);

            // Always show chooser
            Intent chooserIntent = Intent.CreateChooser(sendIntent, title ?? string.Empty);
            chooserIntent.SetFlags(ActivityFlags.ClearTop);
            // NewTask is needed because the chooser is started from the application context rather
            // than from an activity.
            chooserIntent.SetFlags(ActivityFlags.NewTask);
            this.context.StartActivity(chooserIntent);

            return Task.FromResult(true);
        }
    }
}

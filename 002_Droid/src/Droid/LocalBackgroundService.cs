using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace teltaRia.Droid
{
    public class LocalBackgroundService : Service
    {
        CancellationTokenSource cts;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            cts = new CancellationTokenSource();
            Task.Run(() => new BackgroundTask().ExecutePost(cts.Token, this));
            return StartCommandResult.Sticky;
        }
    }
}

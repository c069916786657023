using System.Threading.Tasks;
using teltaRia.Core.Objects;

namespace teltaRia.Pages
{
    public static class mobileServices
    {
        // Online when the application's service answers, null when it cannot be reached.
        public static async Task<enumNetworkStatus?> CheckConnectivity()
        {
            bool available = await Task.Run(() => AppVALVIVIO.restServiceManager.IsServiceAvailable());
            if (available)
            {
                return enumNetworkStatus.Online;
            }
            return null;
        }
    }
}

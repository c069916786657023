// Stand-in for Xamarin.Essentials (not served): Geolocation answers the device's fix, null when none comes in time.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy
    {
        Medium
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            Timeout = timeout;
        }

        internal TimeSpan Timeout { get; }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public bool IsFromMockProvider { get; set; }
    }

    public static class Geolocation
    {
        public static async Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
        {
            Task<Location> fix = EssentialsHost.GetLocation();
            if (await Task.WhenAny(fix, Task.Delay(request.Timeout, cancelToken)) == fix)
            {
                return await fix;
            }
            cancelToken.ThrowIfCancellationRequested();
            return null;
        }
    }
}

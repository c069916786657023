// Stand-in for Plugin.Geolocator (not served): positions come from GeolocatorHost, null when no fix comes in time.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class GeolocatorHost
    {
        // The current position fix, set by the device stand-in; null = no fix.
        public static Func<Task<Position>> GetPosition { get; set; } = () => Task.FromResult<Position>(null);
    }

    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new HostGeolocator();
    }

    internal class HostGeolocator : IGeolocator
    {
        public bool IsGeolocationAvailable
        {
            get { return true; }
        }

        public bool IsGeolocationEnabled
        {
            get { return true; }
        }

        public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            Task<Position> fix = GeolocatorHost.GetPosition();
            Task wait = Task.Delay(timeout ?? Timeout.InfiniteTimeSpan, token ?? CancellationToken.None);
            if (await Task.WhenAny(fix, wait) == fix)
            {
                return await fix;
            }
            token?.ThrowIfCancellationRequested();
            return null;
        }
    }
}

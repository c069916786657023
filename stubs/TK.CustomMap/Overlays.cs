// Stand-in for TK.CustomMap (not served): circles and routes drawn over the map, as state; the route's figures come from the map's plain calculation.
using Xamarin.Forms;

namespace TK.CustomMap.Overlays
{
    public enum TKRouteTravelMode
    {
        Driving
    }

    public abstract class TKOverlay : BindableObject
    {
        public Color Color { get; set; }
    }

    public class TKCircle : TKOverlay
    {
        public Position Center { get; set; }

        public double Radius { get; set; }

        public Color StrokeColor { get; set; }

        public float StrokeWidth { get; set; }
    }

    public class TKRoute : TKOverlay
    {
        public Position Source { get; set; }

        public Position Destination { get; set; }

        public TKRouteTravelMode TravelMode { get; set; }

        public float LineWidth { get; set; }

        // Meters.
        public double Distance { get; set; }

        // Seconds.
        public double TravelTime { get; set; }
    }
}

namespace TK.CustomMap.Models
{
    public class TKRouteCalculationError
    {
        public TKRouteCalculationError(TK.CustomMap.Overlays.TKRoute route, string errorMessage)
        {
            Route = route;
            ErrorMessage = errorMessage;
        }

        public TK.CustomMap.Overlays.TKRoute Route { get; }

        public string ErrorMessage { get; }
    }
}

namespace TK.CustomMap.Interfaces
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace TK.CustomMap.Api.Google
{
    internal static class NamespacePlaceholder
    {
    }
}

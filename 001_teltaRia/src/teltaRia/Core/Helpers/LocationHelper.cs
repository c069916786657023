/*
 * Turns an address into latitude and longitude through the Google Maps Geocoding web service, and
 * computes the great-circle distance between two coordinates. The GoogleMap* classes mirror the
 * JSON response so Newtonsoft.Json can deserialize it. GetLocationFromAddress reads only the first
 * result's geometry.location. GetDistance uses the spherical law of cosines together with deg2rad
 * and rad2deg.
 */
using System;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System.Net.Http;
using Newtonsoft.Json;

namespace teltaRia.Core.Helpers
{
    /// <summary>
    /// Root of the geocoding JSON. The lower-case property names match the JSON keys, so no mapping
    /// attributes are needed.
    /// </summary>
    public class GoogleMapRootObject
    {
        public System.Collections.Generic.List<GoogleMapResult> results { get; set; }
        public string status { get; set; }
    }

    public class GoogleMapAddressComponent
    {
        public string long_name { get; set; }
        public string short_name { get; set; }
        public System.Collections.Generic.List<string> types { get; set; }
    }

    public class GoogleMapNortheast
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class GoogleMapSouthwest
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class GoogleMapBounds
    {
        public GoogleMapNortheast northeast { get; set; }
        public GoogleMapSouthwest southwest { get; set; }
    }

    public class GoogleMapLocation
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
    
    /// <summary>
    /// Same shape as GoogleMapNortheast, but a separate type used by GoogleMapViewport.
    /// </summary>
    public class GoogleMapNortheast2
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class GoogleMapSouthwest2
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }

    public class GoogleMapViewport
    {
        public GoogleMapNortheast2 northeast { get; set; }
        public GoogleMapSouthwest2 southwest { get; set; }
    }

    public class GoogleMapGeometry
    {
        public GoogleMapBounds bounds { get; set; }
        public GoogleMapLocation location { get; set; }
        public string location_type { get; set; }
        public GoogleMapViewport viewport { get; set; }
    }

    public class GoogleMapResult
    {
        public System.Collections.Generic.List<GoogleMapAddressComponent> address_components { get; set; }
        public string formatted_address { get; set; }
        public GoogleMapGeometry geometry { get; set; }
        public string place_id { get; set; }
        public System.Collections.Generic.List<string> types { get; set; }
    }


    public class LocationHelper
    {
        /// <summary>
        /// Returns null on a non-success status, a ZERO_RESULTS reply, an empty result list or any
        /// exception; the empty catch discards the exception. The call blocks the caller until it
        /// finishes.
        /// </summary>
        public static Position GetLocationFromAddress(string address)
        {
            Position ret = null;
            using (HttpClient client = new HttpClient())
            {
                // The five-second timeout caps how long the thread waits on the blocking .Result
                // calls below.
                client.Timeout = TimeSpan.FromSeconds(5);
                // The address is escaped for use in the query string, and a null address is sent
                // as an empty one.
                var uri = new Uri(string.Format("https://maps.googleapis.com/maps/api/geocode/json?address={0}&sensor=false" + "&key=" + "YOUR_GOOGLE_MAPS_API_KEY", Uri.EscapeDataString(address ?? string.Empty)));
                try
                {
                    // .Result waits synchronously. A timeout or network failure surfaces as an
                    // exception that the catch turns into a null return.
                    var response = client.GetAsync(uri).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var content = response.Content.ReadAsStringAsync().Result;
                        // A plain text check skips deserialization when the service reports that
                        // nothing was found.
                        if (!content.Contains("ZERO_RESULTS"))
                        {
                            GoogleMapRootObject o = JsonConvert.DeserializeObject<GoogleMapRootObject>(content);
                            // Only results[0] is used. If its geometry or location were missing,
                            // the resulting exception would be caught and null returned.
                            if (o != null && o.results != null && o.results.Count > 0)
                            {
                                return new Position()
                                {
                                    Latitude = o.results[0].geometry.location.lat,
                                    Longitude = o.results[0].geometry.location.lng
                                };
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                catch
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// With unit 'K' the result is in kilometres, with 'M' in nautical miles, and with any
        /// other character in statute miles. Example: two points on the same meridian one degree of
        /// latitude apart give 1 * 60 * 1.1515 ≈ 69.09 miles, or about 111.19 km.
        /// </summary>
        public static double GetDistance(double lat1, double lon1, double lat2, double lon2, char unit)
        {
            double theta = lon1 - lon2;
            double dist = Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2)) + Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * Math.Cos(deg2rad(theta));
            // Floating-point rounding can push the cosine just past ±1, for example for identical
            // points, where Acos would return NaN. Clamping keeps it in range, so identical points
            // give 0.
            dist = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dist)));
            dist = rad2deg(dist);
            // Degrees of arc times 60 nautical miles per degree, times 1.1515 statute miles per
            // nautical mile.
            dist = dist * 60 * 1.1515;

            if (unit == 'K')
            {
                dist = dist * 1.609344;
            }
            else if (unit == 'M')
            {
                // Converts statute miles to nautical miles.
                dist = dist * 0.8684;
            }

            return dist;
        }

        private static double deg2rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        private static double rad2deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }
    }
}

// Stands in for Xamarin.Essentials' location members: the device's place comes from
// ZALVEBEX_LOCATION ("lat,lon"), its address from ZALVEBEX_ADDRESS ("País;Estado;Cidade;Bairro;Logradouro").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum DistanceUnits { Kilometers, Miles }

    public class Location
    {
        public Location() { }
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        // Great-circle (haversine) distance on a sphere of radius 6371 km.
        public static double CalculateDistance(Location from, Location to, DistanceUnits units)
        {
            double Rad(double degrees) => degrees * Math.PI / 180;
            double sinLat = Math.Sin(Rad(to.Latitude - from.Latitude) / 2), sinLon = Math.Sin(Rad(to.Longitude - from.Longitude) / 2);
            double h = sinLat * sinLat + Math.Cos(Rad(from.Latitude)) * Math.Cos(Rad(to.Latitude)) * sinLon * sinLon;
            double km = 2 * 6371 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
            return units == DistanceUnits.Miles ? km / 1.609344 : km;
        }
    }

    public enum GeolocationAccuracy { Medium }

    public class GeolocationRequest
    {
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public static class Geolocation
    {
        /// <summary>
        /// The request is ignored, unlike the real Geolocation, which uses its accuracy and
        /// timeout.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult(Here());

        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Here());

        // Unset: no fix (null).
        static Location Here()
        {
            var parts = Settings.Get("ZALVEBEX_LOCATION")?.Split(',');
            return parts == null ? null
                : new Location(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }

    public class Placemark
    {
        public string CountryName { get; set; }
        public string AdminArea { get; set; }
        public string SubAdminArea { get; set; }
        public string SubLocality { get; set; }
        public string Thoroughfare { get; set; }
    }

    public static class Geocoding
    {
        // One placemark for any point; its fields are empty when ZALVEBEX_ADDRESS is unset.
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        {
            // The latitude and longitude are not used, so every point gets the same placemark,
            // whereas the real Geocoding looks up the given point.
            var f = (Settings.Get("ZALVEBEX_ADDRESS") ?? "").Split(';');
            string Field(int i) => i < f.Length ? f[i].Trim() : "";
            IEnumerable<Placemark> one = new[] { new Placemark { CountryName = Field(0), AdminArea = Field(1), SubAdminArea = Field(2), SubLocality = Field(3), Thoroughfare = Field(4) } };
            return Task.FromResult(one);
        }
    }

    public class MapLaunchOptions
    {
        public string Name { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(double latitude, double longitude, MapLaunchOptions options)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Mapa] {0} em {1}, {2}", options?.Name, latitude, longitude));
            return Task.CompletedTask;
        }
    }
}

/*
 * Looks up each command-line argument in the shared GeoLookup instance and prints its country and,
 * when one is found, its location. The instance is stopped only once, after every argument is
 * done.
 */
using System;

namespace CyneRex.GeoIp.Example
{
    /// <summary>
    /// Prints the country and the location of each IP address given as an argument
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (var ip in args)
            {
                var country = GeoLookup.Instance.GetCountry(ip);
                Console.WriteLine($"{ip}: country {country.Code} {country.Name}");
                var location = GeoLookup.Instance.GetLocation(ip);
                // GetLocation answers null for an address with no record or an unparseable string,
                // so that case gets its own line.
                Console.WriteLine(location == null
                    ? $"{ip}: no location found"
                    : $"{ip}: location {location.Latitude}, {location.Longitude}, {location.CountryCode} {location.CountryName}, city {location.City}, postal code {location.PostalCode}");
            }
            GeoLookup.Instance.Stop();
        }
    }
}

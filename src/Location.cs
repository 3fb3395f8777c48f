namespace CyneRex.GeoIp
{
    /// <summary>
    /// GEO location
    /// </summary>
    public class Location
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="latitude">Latitude</param>
        /// <param name="longitude">Longitude</param>
        /// <param name="countryCode">Country code</param>
        /// <param name="countryName">Country name</param>
        /// <param name="city">City name</param>
        /// <param name="postalCode">Postal Code</param>
        public Location(double latitude, double longitude, string countryCode, string countryName, string city, string postalCode
            )
        {
            // Values are stored as given, with no range check on the coordinates.
            Latitude = latitude;
            Longitude = longitude;
            CountryCode = countryCode;
            CountryName = countryName;
            City = city;
            // When built by GeoLookup, a missing postal code arrives as null, while a missing
            // country or city arrives as an empty string.
            PostalCode = postalCode;
        }

        /// <summary>
        /// Latitude
        /// </summary>
        public double Latitude { get; }

        /// <summary>
        /// Longitude
        /// </summary>
        public double Longitude { get;  }

        /// <summary>
        /// Country code
        /// </summary>
        public string CountryCode { get; }

        /// <summary>
        /// Country name
        /// </summary>
        public string CountryName { get; }

        /// <summary>
        /// City name
        /// </summary>
        public string City { get; }

        /// <summary>
        /// Postal Code
        /// </summary>
        public string PostalCode { get; }
    }
}

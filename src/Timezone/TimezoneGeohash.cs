/*
 * Encodes a latitude and longitude as a geohash string of the requested length, and uses 12 when
 * the length is outside 1–20. Bits alternate between the coordinates, starting with longitude.
 * Each bit halves the current range of its coordinate and is 1 when the value lies above the
 * midpoint. Every five bits become one base-32 character.
 */
namespace CyneRex.GeoIp.Timezone
{
    static class TimezoneGeohash
    {
        private static readonly char[] BASE32 = "0123456789bcdefghjkmnpqrstuvwxyz".ToCharArray();
        private static readonly int[] _bits = { 16, 8, 4, 2, 1 };

        public static string Encode(double latitude, double longitude, int precision = 12)
        {
            bool isEven = true;
            int bit = 0;
            int ch = 0;
            int length = 0;

            var latitudeRange = new[]{ -90.0, 90.0 };
            var longitudeRange = new[]{ -180.0, 180.0 };

            if (precision < 1 || precision > 20) precision = 12;

            var geohash = new char[precision];

            while (length < precision)
            {
                double mid = 0;

                if (isEven)
                {
                    mid = (longitudeRange[0] + longitudeRange[1]) / 2;
                    // A value exactly at the midpoint goes to the lower half with a 0 bit.
                    if (longitude > mid)
                    {
                        ch |= _bits[bit];
                        longitudeRange[0] = mid;
                    }
                    else
                        longitudeRange[1] = mid;
                }
                else
                {
                    mid = (latitudeRange[0] + latitudeRange[1]) / 2;
                    if (latitude > mid)
                    {
                        ch |= _bits[bit];
                        latitudeRange[0] = mid;
                    }
                    else
                        latitudeRange[1] = mid;
                }

                isEven = !isEven;

                if (bit < 4)
                    bit++;
                else
                {
                    // For (0, 0): longitude 0 is not above 0 and latitude 0 is not above 0 (two 0
                    // bits). The value is then above -90, -45 and -45 (three 1 bits), so ch is
                    // 00111 = 7 and the first character is '7'.
                    geohash[length] = BASE32[ch];
                    length++;
                    bit = 0;
                    ch = 0;
                }
            }

            return new string(geohash);
        }
    }
}

/*
 * Checks the geohash encoder and the line reader for a timezone data file. Encode at precision 11
 * must match a known hash. Precisions 0 and 25 must both fall back to the default of 12. The
 * reader test writes a two-line temporary file and reads it by line number.
 */
using System;
using System.IO;
using CyneRex.GeoIp.Timezone;
using Xunit;

namespace CyneRex.GeoIp.Tests
{
    public class TimezoneTests
    {
        [Fact]
        public void Encode_GivesTheGeohashAndPutsAnOutOfRangePrecisionBackTo12()
        {
            Assert.Equal("u4pruydqqvj", TimezoneGeohash.Encode(57.64911, 10.40744, 11));
            Assert.Equal(TimezoneGeohash.Encode(57.64911, 10.40744), TimezoneGeohash.Encode(57.64911, 10.40744, 0));
            Assert.Equal(TimezoneGeohash.Encode(57.64911, 10.40744), TimezoneGeohash.Encode(57.64911, 10.40744, 25));
        }

        [Fact]
        public void FileReader_ReadsLinesAndAnswersEmptyWhenTheFileIsMissing()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(path, "u4pruydq\r\nEurope/B\r\n");
            TimezoneFileReader.FilePath = path;
            Assert.Equal(2, TimezoneFileReader.Count);
            Assert.Equal("Europe/B", TimezoneFileReader.GetLine(2));
            TimezoneFileReader.Close();
            // Close clears the count but keeps the path, so IsDefined stays true. A missing path
            // makes it false and GetLine answer empty.
            Assert.Equal(0, TimezoneFileReader.Count);
            Assert.True(TimezoneFileReader.IsDefined);

            TimezoneFileReader.FilePath = path + ".missing";
            Assert.False(TimezoneFileReader.IsDefined);
            Assert.Equal(string.Empty, TimezoneFileReader.GetLine(1));
            File.Delete(path);
        }
    }
}

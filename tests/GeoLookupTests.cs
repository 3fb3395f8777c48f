/*
 * Tests the process-wide GeoLookup against test databases and an archive kept in the data folder
 * beside the test assembly. Each test first calls Place. Place stops the instance and rebuilds the
 * GlobalConfig folder: Settings.ini with file URLs for the archive and its hash, a copy of a
 * chosen database with a chosen age, and the check stamp. Because lookups reopen whatever Place
 * left, the tests share one state and must run one at a time. The update tests call Start and then
 * wait or poll, because the replacement is not awaited.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

// GeoLookup is one instance per process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneRex.GeoIp.Tests
{
    public class GeoLookupTests
    {
        /// <summary>
        /// DbFile and its .dt stamp sit in the same GlobalConfig folder that Settings.ini is read
        /// from.
        /// </summary>
        private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        private static readonly string Config = Path.Combine(AppContext.BaseDirectory, "GlobalConfig");
        private static readonly string DbFile = Path.Combine(Config, "GeoLite2-City.mmdb");
        private static readonly string Stamp = DbFile + ".dt";

        /// <summary>
        /// Stops GeoLookup, points Settings.ini at the archive in data/ by file URLs and places the database
        /// (none when null) written ageDays back, with a fresh check stamp or none
        /// </summary>
        private static void Place(string database, int ageDays = 0, bool stamp = true, string archive = "GeoLite2-City.tar.gz")
        {
            // Stopping first closes any open database so its file can be deleted and replaced. The
            // next lookup opens it again.
            GeoLookup.Instance.Stop();
            Directory.CreateDirectory(Config);
            // File.Delete does nothing when the file is missing, so Place also works on a fresh
            // folder.
            File.Delete(DbFile);
            File.Delete(Stamp);
            File.WriteAllText(Path.Combine(Config, "Settings.ini"),
                $"[GeoLookup]\nGeoLite2CityBase={new Uri(Path.Combine(Data, archive))}\n" +
                $"GeoLite2CityBaseHash={new Uri(Path.Combine(Data, "GeoLite2-City.mmdb.md5"))}\nGeoLite2CityBaseVersion=2\n");
            if (database != null)
            {
                File.Copy(Path.Combine(Data, database), DbFile);
                // Setting the write time back lets the update tests present an old database. They
                // use 60 days.
                File.SetLastWriteTimeUtc(DbFile, DateTime.UtcNow.AddDays(-ageDays));
            }
            if (stamp)
                File.WriteAllText(Stamp, DateTime.UtcNow.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null-conditional, so the polling loop below can compare before any location exists.
        /// </summary>
        private static string City(string ip) => GeoLookup.Instance.GetLocation(ip)?.City;

        [Fact]
        public void GetCountry_AnswersCodeAndEnglishName()
        {
            Place("City-Test.mmdb");
            Assert.Equal(new Country("DE", "Germany"), GeoLookup.Instance.GetCountry("1.2.3.4"));
        }

        [Fact]
        public void GetLocation_AnswersAllFields()
        {
            Place("City-Test.mmdb");
            var location = GeoLookup.Instance.GetLocation(IPAddress.Parse("2001:db8:1::5"));
            Assert.Equal((48.8534, 2.3488, "FR", "France", "Paris", "75001"),
                (location.Latitude, location.Longitude, location.CountryCode, location.CountryName, location.City, location.PostalCode));
        }

        [Fact]
        public void Stop_ClosesTheDatabaseAndTheNextLookupOpensItAgain()
        {
            Place("City-Test.mmdb");
            Assert.Equal("Berlin", City("1.2.3.4"));
            // Place stops the instance between the two lookups, so the second answer comes from
            // the newly copied older database.
            Place("City-Test-Old.mmdb");
            Assert.Equal("Hamburg", City("1.2.3.4"));
        }

        [Fact]
        public void Lookups_AnswerUnknownForNoRecordNoCountryAndAnInvalidString()
        {
            Place("City-Test.mmdb");
            // These are an address with no record, a record with no country, and a string that is
            // not an address. Each must give the unknown country and no location.
            foreach (var ip in new[] { "8.8.8.8", "9.9.9.9", "nonsense" })
            {
                Assert.Equal(new Country("--", "N/A"), GeoLookup.Instance.GetCountry(ip));
                Assert.Null(GeoLookup.Instance.GetLocation(ip));
            }
        }

        [Fact]
        public void Lookups_TakeTheFirstNameWhenThereIsNoEnglishOne()
        {
            Place("City-Test.mmdb");
            Assert.Equal(new Country("JP", "日本"), GeoLookup.Instance.GetCountry("5.6.7.8"));
            var location = GeoLookup.Instance.GetLocation("5.6.7.8");
            Assert.Equal(("日本", "東京", null), (location.CountryName, location.City, location.PostalCode));
        }

        [Fact]
        public void Install_DownloadsTheMissingDatabaseAndWritesTheStamp()
        {
            // With no database and no stamp, the first lookup must fetch and unpack the archive
            // before it can answer.
            Place(null, stamp: false);
            Assert.Equal(new Country("DE", "Germany"), GeoLookup.Instance.GetCountry("1.2.3.4"));
            Assert.True(File.Exists(Stamp));
        }

        [Fact]
        public void Install_WhenTheDownloadFails_AnswersUnknown()
        {
            // The archive names a file absent from data, so the download fails. The lookups must
            // still answer the unknown values.
            Place(null, stamp: false, archive: "missing.tar.gz");
            Assert.Equal(new Country("--", "N/A"), GeoLookup.Instance.GetCountry("1.2.3.4"));
            Assert.Null(GeoLookup.Instance.GetLocation("1.2.3.4"));
        }

        [Fact]
        public void Update_ReplacesAnOldDatabaseWhoseHashDiffers()
        {
            // A 60-day-old database with no stamp, whose hash differs from the archive's, should
            // be swapped for the archive's database once Start runs.
            Place("City-Test-Old.mmdb", ageDays: 60, stamp: false);
            GeoLookup.Instance.Start();
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 20 seconds, because the swap happens apart from this
            // thread.
            while (City("1.2.3.4") != "Berlin" && watch.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(50);
            Assert.Equal("Berlin", City("1.2.3.4"));
        }

        [Fact]
        public void Update_IsNotCheckedWhileTheStampIsFresh()
        {
            Place("City-Test-Old.mmdb", ageDays: 60);
            GeoLookup.Instance.Start();
            // The fresh stamp should skip the check, so after two seconds the old database still
            // answers Hamburg.
            Thread.Sleep(2000);
            Assert.Equal("Hamburg", City("1.2.3.4"));
        }
    }
}

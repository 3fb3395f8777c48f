/*
 * Keeps one shared MaxMind DB reader over a database file in the global config folder and answers
 * country and location queries against it. Every public lookup first calls CheckStart, which lets
 * one caller run Start while the others poll until _started is set. Start opens the reader if the
 * file exists, downloads the file on the calling thread when it is missing, and otherwise starts a
 * background update when the last-check stamp is stale. An update compares the file's MD5 with a
 * remote hash, downloads a tar.gz, extracts it to a Tmp folder and copies the database into place.
 * Reader replacement and disposal take the write side of _readerSync, and lookups take its read
 * side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using MaxMind.Db;
using ICSharpCode.SharpZipLib.Tar;
using System.IO;
using System.IO.Compression;
using Global.SettingsManager;
using Global.SettingsManager.Enums;
using Global;

namespace CyneRex.GeoIp
{
    /// <summary>
    /// GeoIP db
    /// </summary>
    public class GeoLookup
    {
        /// <summary>
        /// Default locations of the compressed database archive and of its MD5 hash file.
        /// GetSettings uses them when no setting is stored, and it forces the archive URL back to
        /// the default once on a settings version upgrade.
        /// </summary>
        private const string DefaultDbFileUrl = "https://static.geodata.example/3rd/geo/GeoLite2-City.tar.gz";
        private const string DefaultDbFileHashUrl = "https://static.geodata.example/3rd/geo/GeoLite2-City.mmdb.md5";

        /// <summary>
        /// Both names are resolved inside the global config folder: the database itself, and a text
        /// stamp holding the UTC time of the last successful download, written and parsed with
        /// DateTimeFormat under the invariant culture.
        /// </summary>
        private const string DbFileName = "GeoLite2-City.mmdb";
        private const string DbFileNameLastCheck = "GeoLite2-City.mmdb.dt";
        /// <summary>
        /// Shared 30-day limit. Start schedules an update when the stamp is at least this old, and
        /// ValidateDataBase fetches the remote hash only when the database file was last written
        /// more than this long ago.
        /// </summary>
        private const int UpdateTimeoutDays = 30;
        private const string DateTimeFormat = "dd-MM-yyyy HH:mm:ss";

        /// <summary>
        /// Null until a database file has been opened, and null again after Stop; GetCountry and
        /// GetLocation treat null as an error and return their fallback.
        /// </summary>
        private MaxMind.Db.Reader _reader;
        /// <summary>
        /// 0/1 flag claimed with Interlocked.Exchange in CheckStart so that one lookup thread calls
        /// Start; Start and Stop also set it directly.
        /// </summary>
        private int _starting;
        /// <summary>
        /// Set in Start's finally block even when startup throws, so threads polling in CheckStart
        /// stop waiting; Stop clears it so the next lookup starts again.
        /// </summary>
        private bool _started;
        private readonly object _startSync = new object();

        private readonly Global.Threads.DataLock _readerSync = new Global.Threads.DataLock();

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private GeoLookup() { }

        /// <summary>
        /// Lazy creates the instance on first access to Instance, and the private constructor keeps
        /// other code from creating more.
        /// </summary>
        private static readonly Lazy<GeoLookup> _singleton = new Lazy<GeoLookup>(() => new GeoLookup());

        /// <summary>
        /// Instance GeoIP db
        /// </summary>
        public static GeoLookup Instance => _singleton.Value;

        /// <summary>
        /// Start GeoIP db
        /// </summary>
        public void Start()
        {
            // Checked before and after taking _startSync, so a caller that lost the race for the
            // monitor returns without repeating the work once the winner has finished.
            if (_started) return;
            Monitor.Enter(_startSync);
            // Marks startup as claimed, so a lookup reaching CheckStart while Start runs waits
            // instead of calling Start again.
            _starting = 1;
            try
            {
                if (_started) return;
                var filePath = SettingsLocationManager.Instance.GetFilePath(SettingsType.GlobalConfig, DbFileName);
                var filePathLastCheck = SettingsLocationManager.Instance.GetFilePath(SettingsType.GlobalConfig, DbFileNameLastCheck);

                // Opens any existing file first, so lookups work from the current data while a
                // background update runs.
                Init(filePath);

                // With no database at all, the download runs on this thread, so the first lookup
                // waits for it; if the download fails, _reader stays null and lookups return their
                // fallback.
                if (!File.Exists(filePath))
                {
                    CheckUpdates(filePath, filePathLastCheck);
                    return;
                }

                // A stamp written 40 days ago, or a stamp that is missing or unparseable, gives
                // true and a fire-and-forget update task; errors inside that task are logged by
                // CheckUpdates.
                if (GetNeedCheckUpdate(filePathLastCheck))
                    Task.Run(() => { CheckUpdates(filePath, filePathLastCheck); });
            }
            finally
            {
                _started = true;
                Monitor.Exit(_startSync);
            }
        }

        /// <summary>
        /// Stop GeoIP db
        /// </summary>
        public void Stop()
        {
            // The reader is disposed and cleared under the write lock. Resetting both flags makes
            // the next lookup's CheckStart run Start again and reopen the file.
            try
            {
                _readerSync.EnterWriteLock();
                _reader?.Dispose();
                _reader = null;
                _starting = 0;
                _started = false;
            }
            finally
            {
                _readerSync.ExitWriteLock();
            }
        }

        private void CheckStart()
        {
            // Fast path once startup is done. Otherwise, the caller whose Exchange finds 0 runs
            // Start, and every caller, that one included, then polls _started every 30 ms.
            if (_started) return;

            if (Interlocked.Exchange(ref _starting, 1) == 0)
            {
                _log.Trace("GeoLookup.CheckStart init start");
                Start();
                _log.Trace("GeoLookup.CheckStart init end");
            }
            _log.Trace("GeoLookup.CheckStart waiting init start");
            while (!_started)
            {
                Thread.Sleep(30);
            }
            _log.Trace("GeoLookup.CheckStart waiting init end");
        }

        private void Init(string filePath)
        {
            // A missing file leaves _reader unchanged; Start then decides whether to download.
            if (!File.Exists(filePath)) return;

            try
            {
                _readerSync.EnterWriteLock();
                // Opened with the library's default access mode, unlike the in-memory trial open
                // in DownloadDataBase.
                _reader = new MaxMind.Db.Reader(filePath);
            }
            finally
            {
                _readerSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Downloads only when ValidateDataBase reports a file that is missing, or that is old and
        /// has a mismatching hash. Any exception from the network, the extraction or the copy is
        /// logged at Debug and swallowed, so neither Start nor the background task gets an
        /// exception from here.
        /// </summary>
        private void CheckUpdates(string dbFilePath, string lastCheckFilePath)
        {
            try
            {
                var settings = GetSettings();
                if (!ValidateDataBase(settings.HashUrl, dbFilePath))
                {
                    DownloadDataBase(settings.Url, dbFilePath, lastCheckFilePath);
                }
            }
            catch (Exception e)
            {
                _log.Debug(e, $"Error in GeoLookup.CheckUpdates. Couldn't update {DbFileName}");
            }
        }

        /// <summary>
        /// Returns false for a missing file. A file written within the last 30 days counts as valid
        /// without any network call. For an older file, the remote hash text is split on spaces and
        /// its first token is compared case-insensitively with the local upper-case hex MD5. For
        /// example, a hash file reading '&lt;32 hex digits&gt; GeoLite2-City.mmdb' is compared on
        /// the digits alone.
        /// </summary>
        private bool ValidateDataBase(string url, string filePath)
        {
            var now = DateTime.UtcNow;
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                return false;

            if ((now - fileInfo.LastWriteTimeUtc).TotalDays > UpdateTimeoutDays)
            {
                var hash = GetMd5Hash(filePath);
                using (var wc = new WebClient())
                {
                    var wr = wc.DownloadData(url);
                    if (wr == null)
                        throw new InvalidOperationException($"Couldn't download {DbFileName} hash file");
                    return string.Equals(Encoding.UTF8.GetString(wr).Split(' ').FirstOrDefault(), hash,
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            return true;
        }

        /// <summary>
        /// The whole archive is held in memory, then gunzipped and untarred into a fresh Tmp folder
        /// next to the database. Any old Tmp folder is deleted first, so a leftover .mmdb cannot be
        /// picked up instead of the new one.
        /// </summary>
        private void DownloadDataBase(string url, string filePath, string lastCheckFilePath)
        {
            using (var wc = new WebClient())
            {
                var wr = wc.DownloadData(url);
                if (wr == null) return;
                var tmpFolder = Path.Combine(Path.GetDirectoryName(filePath), "Tmp");
                if (Directory.Exists(tmpFolder)) Directory.Delete(tmpFolder, true);

                using (var zip = new GZipStream(new MemoryStream(wr), CompressionMode.Decompress, true))
                using (var tar = new TarInputStream(zip))
                {
                    ExtractTar(tar, tmpFolder);
                }
                // Takes the first .mmdb found at any depth of the extracted tree. An archive
                // without one throws, and CheckUpdates logs the exception.
                var tmpFile = Directory.GetFiles(tmpFolder, "*.mmdb", SearchOption.AllDirectories).FirstOrDefault();
                if (tmpFile == null) { throw new FileNotFoundException("File not found after extart tar.gz"); }
                // Opening and at once disposing an in-memory reader checks that the extracted file
                // parses as a database before the live file is touched; a file that does not parse
                // throws here, and the current database stays in use.
                using (new MaxMind.Db.Reader(tmpFile, FileAccessMode.Memory)) { }

                try
                {
                    _readerSync.EnterWriteLock();
                    // The current reader is disposed before the copy so that its hold on the
                    // target file is released. The finally block opens a reader on whatever file
                    // is then at filePath, so lookups get a reader again even when the copy
                    // throws.
                    _reader?.Dispose();
                    try
                    {
                        File.Copy(tmpFile, filePath, true);
                    }
                    finally
                    {
                        _reader = new MaxMind.Db.Reader(filePath);
                    }
                    // The stamp is written only after the copy and reopen succeed; a failed
                    // download leaves the previous stamp, so GetNeedCheckUpdate keeps reporting an
                    // update as due.
                    File.WriteAllText(lastCheckFilePath, DateTime.UtcNow.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                }
                finally
                {
                    _readerSync.ExitWriteLock();
                }
                // Reached only on success, because an earlier exception skips it; leftovers are
                // cleared at the start of the next download.
                Directory.Delete(tmpFolder, true);
            }
        }

        /// <summary>
        /// Writes every entry under destinationFolder and creates parent folders as needed. Leading
        /// slashes are stripped so that absolute names become relative, and each resolved path must
        /// start with the root plus a separator. For example, with root C:\data\Tmp, the entry
        /// '../x.mmdb' resolves to C:\data\x.mmdb and throws, while 'db/x.mmdb' passes. The
        /// appended separator also rejects a sibling folder such as C:\data\Tmp2.
        /// </summary>
        private static void ExtractTar(TarInputStream tar, string destinationFolder)
        {
            var root = Path.GetFullPath(destinationFolder);
            var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);

            TarEntry entry;
            while ((entry = tar.GetNextEntry()) != null)
            {
                var name = entry.Name.TrimStart('/', '\\');
                var target = Path.GetFullPath(Path.Combine(root, name));
                if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Tar entry '{entry.Name}' is outside the target folder");

                if (entry.IsDirectory)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var output = File.Create(target))
                {
                    tar.CopyEntryContents(output);
                }
            }
        }

        /// <summary>
        /// Returns true unless the stamp file exists, parses in exactly DateTimeFormat and is under
        /// 30 days old. A stamp 10 days old gives false, and a stamp in any other layout gives
        /// true.
        /// </summary>
        private static bool GetNeedCheckUpdate(string filePathLastCheck)
        {
            var now = DateTime.UtcNow;
            var result = true;

            if (File.Exists(filePathLastCheck) &&
                DateTime.TryParseExact(File.ReadAllText(filePathLastCheck), DateTimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime lastCheck) &&
                now - lastCheck < TimeSpan.FromDays(UpdateTimeoutDays))
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Reads the archive URL, the hash URL and a settings version from the global settings
        /// store, with defaults when a value is unset. A stored version below 2, including the
        /// default of 1, replaces the archive URL with the default and persists both that URL and
        /// version 2, so later calls keep the stored URL. The hash URL is never reset.
        /// </summary>
        private static (string Url, string HashUrl) GetSettings()
        {
            var url = GlobalSettings.Settings.ReadSetting<string>("ZennoPoster", "GeoLookup", "GeoLite2CityBase", DefaultDbFileUrl, false);
            var hashUrl = GlobalSettings.Settings.ReadSetting<string>("ZennoPoster", "GeoLookup", "GeoLite2CityBaseHash", DefaultDbFileHashUrl, false);
            var version = GlobalSettings.Settings.ReadSetting<int>("ZennoPoster", "GeoLookup", "GeoLite2CityBaseVersion", 1, false);
            var installedVersion = 2;
            if (version < installedVersion)
            {
                url = DefaultDbFileUrl;
                GlobalSettings.Settings.WriteSetting("ZennoPoster", "GeoLookup", "GeoLite2CityBase", url, true);
                GlobalSettings.Settings.WriteSetting("ZennoPoster", "GeoLookup", "GeoLite2CityBaseVersion", installedVersion, true);
            }

            return (url, hashUrl);
        }

        /// <summary>
        /// Streams the whole file through MD5 and renders the 16 hash bytes as 32 upper-case hex
        /// characters, two per byte.
        /// </summary>
        private static string GetMd5Hash(string filePath)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    var hash = md5.ComputeHash(stream);
                    var sb = new System.Text.StringBuilder();
                    for (var i = 0; i < hash.Length; i++)
                        sb.Append(hash[i].ToString("X2"));
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Shared fallback that both GetCountry overloads return whenever a lookup fails or finds
        /// no record.
        /// </summary>
        private static readonly Country _unknownCountry = new Country("--", "N/A");

        /// <summary>
        /// Get country by ipAddress
        /// </summary>.
        /// <param name="ipAddress">IP address. User IPAddress.Parse((string ipString) to convert string to IPAddress</param>
        /// <returns>Country(contains country code and Name)</returns>
        public Country GetCountry(IPAddress ipAddress)
        {
            CheckStart();
            try
            {
                _readerSync.EnterReadLock();
                if (_reader == null)
                    throw new InvalidOperationException("GeoLookup reader is null");

                // Find returns null for an address that is not in the database, and the method
                // then returns the fallback. The name prefers the 'en' entry and otherwise takes
                // the first entry. A record without 'country', 'names' or 'iso_code' throws
                // KeyNotFoundException, and the catch turns that into the fallback, as it does for
                // a null reader.
                var record = _reader.Find<Dictionary<string, object>>(ipAddress, null);
                if (record != null)
                {
                    var country = (Dictionary<string, object>)record["country"];
                    var countryNames = ((Dictionary<string, object>)country["names"]);
                    var code = country["iso_code"].ToString();
                    var name = countryNames.ContainsKey("en") ? countryNames["en"].ToString() : countryNames.First().Value.ToString();
                    return new Country(code, name);
                }
            }
            catch (Exception e)
            {
                _log.Debug(e, $"Error in GeoLookup.GetCountry, ipAddress = '{ipAddress}'");
            }
            finally { _readerSync.ExitReadLock(); }
            return _unknownCountry;
        }

        /// <summary>
        /// Get country by ipAddress
        /// </summary>
        /// <param name="ipAddress">IP address. User IPAddress.Parse((string ipString) to convert string to IPAddress</param>
        /// <returns>Country(contains country code and Name)</returns>
        public Country GetCountry(string ipAddress)
        {
            // A null or malformed string throws inside Parse and is logged, and the call returns
            // the fallback. The IPAddress overload runs CheckStart again, which returns at once.
            CheckStart();
            try
            {
                var ip = IPAddress.Parse(ipAddress);
                return GetCountry(ip);
            }
            catch (Exception e)
            {
                _log.Debug(e, $"Error in GeoLookup.GetCountry 2, ipAddress = '{ipAddress}'");
            }
            return _unknownCountry;
        }

        /// <summary>
        /// Get location by ipAddress
        /// </summary>.
        /// <param name="ipAddress">IP address. User IPAddress.Parse((string ipString) to convert string to IPAddress</param>
        /// <returns>Location</returns>
        public Location GetLocation(IPAddress ipAddress)
        {
            CheckStart();
            try
            {
                _readerSync.EnterReadLock();
                if (_reader == null)
                    throw new InvalidOperationException("GeoLookup reader is null");

                var record = _reader.Find<Dictionary<string, object>>(ipAddress, null);
                if (record != null)
                {
                    // Each part of the record is read in its own try block, so a record lacking
                    // country, city or postal data still yields a Location, with empty names or a
                    // null postal code.
                    Dictionary<string, object> country = null;
                    try
                    {
                        country = (Dictionary<string, object>) record["country"];
                    }
                    catch (Exception e)
                    {
                        _log.Trace(e, $"Error in GeoLookup.GetLocation get country for {ipAddress}");
                    }

                    Dictionary<string, object> countryNames = null;
                    try
                    {
                        countryNames = (Dictionary<string, object>) country?["names"];
                    }
                    catch (Exception e)
                    {
                        _log.Trace(e, $"Error in GeoLookup.GetLocation get countryNames for {ipAddress}");
                    }

                    Dictionary<string, object> city = null;
                    try
                    {
                        city = (Dictionary<string, object>) record["city"];
                    }
                    catch (Exception e)
                    {
                        _log.Trace(e, $"Error in GeoLookup.GetLocation get city for {ipAddress}");
                    }

                    Dictionary<string, object> cityNames = null;
                    try
                    {
                        cityNames = (Dictionary<string, object>) city?["names"];
                    }
                    catch (Exception e)
                    {
                        _log.Trace(e, $"Error in GeoLookup.GetLocation get cityNames for {ipAddress}");
                    }

                    Dictionary<string, object> postal = null;
                    try
                    {
                        postal = (Dictionary<string, object>) record["postal"];
                    }
                    catch (Exception e)
                    {
                        _log.Trace(e, $"Error in GeoLookup.GetLocation get postal for {ipAddress}");
                    }

                    Dictionary<string, object> loc = null;
                    try
                    {
                        loc = (Dictionary<string, object>) record["location"];
                    }
                    catch (Exception e)
                    {
                        _log.Trace(e, $"Error in GeoLookup.GetLocation get location for {ipAddress}");
                    }

                    // Latitude and longitude are required: with no 'location', loc is null and the
                    // access throws, so the outer catch logs and the method returns null. Names
                    // prefer 'en', else the first entry. An absent postal code gives null rather
                    // than an empty string.
                    return new Location(
                        (double)loc["latitude"],
                        (double)loc["longitude"],
                        country?["iso_code"]?.ToString() ?? string.Empty,
                        countryNames != null
                            ? countryNames.ContainsKey("en")
                                ? countryNames["en"].ToString()
                                : countryNames.First().Value.ToString()
                            : string.Empty,
                        cityNames != null
                            ? cityNames.ContainsKey("en")
                                ? cityNames["en"].ToString()
                                : cityNames.First().Value.ToString()
                            : string.Empty,
                        postal?["code"]?.ToString()
                        );
                }
            }
            catch (Exception e)
            {
                _log.Debug(e, $"Error in GeoLookup.GetLocation");
            }
            finally { _readerSync.ExitReadLock(); }
            return null;
        }

        /// <summary>
        /// Get location by ipAddress
        /// </summary>
        /// <param name="ipAddress">IP address. User IPAddress.Parse((string ipString) to convert string to IPAddress</param>
        /// <returns>Location</returns>
        public Location GetLocation(string ipAddress)
        {
            CheckStart();
            try
            {
                // A null or malformed string is logged and returns null, the same result as a
                // failed lookup.
                var ip = IPAddress.Parse(ipAddress);
                return GetLocation(ip);
            }
            catch (Exception e)
            {
                _log.Debug(e, $"Error in GeoLookup.GetLocation, ipAddress = '{ipAddress}'");
            }
            return null;
        }
    }
}

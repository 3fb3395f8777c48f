/*
 * Holds a whole data file in memory and serves it as fixed-width records, each 8 bytes of text
 * followed by 2 line-end bytes, read by a 1-based index. Setting FilePath closes the previous
 * stream, loads the new file and recomputes Count. A failed load clears IsDefined and leaves no
 * stream, after which Count is 0 and GetLine returns empty strings. Reads share one stream
 * position, so they are serialized on _locker.
 */
using NLog;
using System;
using System.IO;
using System.Text;

namespace CyneRex.GeoIp.Timezone
{
    static class TimezoneFileReader
    {
        private const int LINE_LENGTH = 8;
        private const int LINE_END_LENGTH = 2;
        private static readonly object _locker = new object();
        private static MemoryStream _dataStream = null;
        private static string _filePath;

        private static long _dataCount = 0;

        static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public static bool IsDefined { get; set; } = true;

        public static string FilePath
        {
            get { return _filePath; }
            set
            {
                // Reloads when the path changes or when no path has been set yet; setting the same
                // non-empty path again keeps the loaded data.
                if (string.IsNullOrWhiteSpace(_filePath) || _filePath != value)
                {
                    _filePath = value;
                    Close();
                    _dataStream = LoadData();
                    _dataCount = GetCount();
                }
            }
        }

        public static long Count
        {
            get { return _dataCount; }
        }

        public static string GetLine(long line)
        {
            try
            {
                var offset = (LINE_LENGTH + LINE_END_LENGTH) * (line - 1);
                var buffer = new byte[LINE_LENGTH];
                lock (_locker)
                {
                    _dataStream.Position = offset;
                    _dataStream.Read(buffer, 0, LINE_LENGTH);
                }
                return Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                _log.Trace(ex, "Error in TimezoneFileReader.GetLine");
            }
            return string.Empty;
        }

        public static void Close()
        {
            try
            {
                _dataStream?.Close();
                _dataCount = 0;
            }
            catch (Exception ex)
            {
                _log.Trace(ex, "Error in TimezoneFileReader.Close");
            }
        }

        private static MemoryStream LoadData()
        {
            try
            {
                var ms = new MemoryStream();
                using (var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    file.CopyTo(ms);
                }
                return ms;
            }
            catch (Exception ex)
            {
                IsDefined = false;
                _log.Debug(ex, "Error in TimezoneFileReader.LoadData");
            }
            return null;
        }

        private static long GetCount()
        {
            try
            {
                // Counts whole records only, so a 1005-byte file gives 100. A null stream after a
                // failed load throws here and yields 0.
                return _dataStream.Length / (LINE_LENGTH + LINE_END_LENGTH);
            }
            catch (Exception ex)
            {
                _log.Trace(ex, "Error in TimezoneFileReader.GetCount");
            }
            return 0;
        }
    }
}

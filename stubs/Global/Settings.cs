// Stand-in for the maker's shared library Global: settings kept in the INI file Settings.ini of the
// GlobalConfig folder, read from the file at each call. It keeps one program's settings, so the
// program name is not stored; the trailing flag is taken and does nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Global.SettingsManager;
using Global.SettingsManager.Enums;

namespace Global
{
    /// <summary>
    /// Global settings
    /// </summary>
    public static class GlobalSettings
    {
        /// <summary>
        /// Program settings
        /// </summary>
        public static class Settings
        {
            private static readonly object _sync = new object();

            private static string FilePath => SettingsLocationManager.Instance.GetFilePath(SettingsType.GlobalConfig, "Settings.ini");

            /// <summary>
            /// Value of key in section, defaultValue when the key is missing
            /// </summary>
            public static T ReadSetting<T>(string program, string section, string key, T defaultValue, bool flag)
            {
                lock (_sync)
                {
                    var lines = ReadLines();
                    var index = FindKey(lines, section, key);
                    return index < 0
                        ? defaultValue
                        : (T)Convert.ChangeType(lines[index].Substring(key.Length + 1), typeof(T), CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Stores value under key in section
            /// </summary>
            public static void WriteSetting<T>(string program, string section, string key, T value, bool flag)
            {
                lock (_sync)
                {
                    var lines = ReadLines();
                    var line = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
                    var index = FindKey(lines, section, key);
                    if (index >= 0)
                    {
                        lines[index] = line;
                    }
                    else
                    {
                        var header = lines.IndexOf("[" + section + "]");
                        if (header < 0)
                        {
                            lines.Add("[" + section + "]");
                            header = lines.Count - 1;
                        }
                        lines.Insert(header + 1, line);
                    }
                    File.WriteAllLines(FilePath, lines);
                }
            }

            private static List<string> ReadLines()
            {
                return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Select(l => l.Trim()).ToList() : new List<string>();
            }

            private static int FindKey(List<string> lines, string section, string key)
            {
                var inSection = false;
                for (var i = 0; i < lines.Count; i++)
                {
                    if (lines[i].StartsWith("["))
                        inSection = lines[i] == "[" + section + "]";
                    else if (inSection && lines[i].StartsWith(key + "="))
                        return i;
                }
                return -1;
            }
        }
    }
}

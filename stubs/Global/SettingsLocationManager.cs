// Stand-in for the maker's shared library Global: settings folders beside the running program.
using System;
using System.IO;
using Global.SettingsManager.Enums;

namespace Global.SettingsManager.Enums
{
    /// <summary>
    /// Kind of settings folder
    /// </summary>
    public enum SettingsType
    {
        GlobalConfig
    }
}

namespace Global.SettingsManager
{
    /// <summary>
    /// Places settings files
    /// </summary>
    public class SettingsLocationManager
    {
        /// <summary>
        /// Instance
        /// </summary>
        public static SettingsLocationManager Instance { get; } = new SettingsLocationManager();

        /// <summary>
        /// Path of fileName in the folder of type, beside the running program; the folder is created
        /// </summary>
        public string GetFilePath(SettingsType type, string fileName)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, type.ToString());
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}

using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace VelocityUSB
{
    /// <summary>Reads the settings file VelocityUSB.settings.ini next to the assembly.</summary>
    public class CDRSettings
    {
        private static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CDRSettings));

        /// <summary>
        /// Gets the number under key in section, or defaultValue where the file, the section,
        /// the key or a number is missing.
        /// </summary>
        public int GetIntSetting(string section, string key, int defaultValue)
        {
            string settingsFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VelocityUSB.settings.ini");
            IConfiguration settings = new ConfigurationBuilder().AddIniFile(settingsFile, true).Build();
            int value = int.TryParse(settings[section + ":" + key], out int setting) ? setting : defaultValue;
            Log.DebugFormat("Setting [{0}] {1} = {2}", section, key, value);
            return value;
        }
    }
}

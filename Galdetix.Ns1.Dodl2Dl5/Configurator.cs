/*
 * Reads single appSettings values from a config file beside this assembly, kept apart from the
 * host application's own config.
 */
using System.Configuration;
using System.Reflection;

namespace Galdetix.Ns1.Dodl2Dl5
{
    public static class Configurator
    {
        public static string? GetAssemblyAppSetting(string key)
        {
            // For Tool.dll this opens Tool.dll.config in the same folder; a missing file or a
            // missing key returns null.
            var configPath = Assembly.GetExecutingAssembly().Location + ".config";
            if (!File.Exists(configPath))
            {
                return null;
            }

            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
            var customConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            return customConfig.AppSettings.Settings[key]?.Value;
        }
    }
}

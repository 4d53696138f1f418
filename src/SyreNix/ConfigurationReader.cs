/*
 * Reads typed values from the application's appSettings and locates a client settings file whose
 * directory comes from the machine registry.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace SelraNia.Web.Extensions
{
    public class ConfigurationReader
    {
        private const string registryKeyName = @"SOFTWARE\SelraNia\SelraNia";
        private const string installDirValueName = "InstallDir";
        private const string clientConfigFileName = "ABSettings.xml";

        /// <summary>
        /// Picks WebConfigurationManager or ConfigurationManager according to IsWebApplication; a
        /// missing key yields null.
        /// </summary>
        public static string GetAppSetting(string name)
        {
            if (!IsWebApplication)
                return System.Web.Configuration.WebConfigurationManager.AppSettings[name];
            else
                return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// The enum member's name is the setting name; a present value goes through
        /// Convert.ChangeType, so "2097152" becomes 2097152 for int, while a non-numeric string
        /// throws rather than returning defaultValue.
        /// </summary>
        public static T GetAppSetting<T>(AppSettingsKeys key, T defaultValue)
        {
            string setting = GetAppSetting(key.ToString());
            if (setting != null)
            { 
                return (T)Convert.ChangeType(setting, typeof(T));
            }
            else
	        {
                return defaultValue;
	        }
        }

        public static bool IsWebApplication
        {
            get
            {
                // True only on a thread that currently has an ASP.NET request context.
                return System.Web.HttpContext.Current != null;
            }
        }


        /// <summary>
        /// Without the registry key or a string InstallDir value, the bare file name is returned
        /// and resolves against the current directory; with InstallDir set to C:\App, the result is
        /// C:\App\ABSettings.xml.
        /// </summary>
        public static string GetClientConfigPath()
        {
            string configPath = clientConfigFileName;

            Microsoft.Win32.RegistryKey regKey =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKeyName);
            if (regKey != null)
            {
                string installDir = regKey.GetValue(installDirValueName) as string;
                if (installDir != null)
                {
                    configPath = System.IO.Path.Combine(installDir, clientConfigFileName);
                }
            }
            return configPath;
        }
    }
}

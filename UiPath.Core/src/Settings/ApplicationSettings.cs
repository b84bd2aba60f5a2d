using System.Configuration;

namespace UiPath.Core.Settings
{
    public static class ApplicationSettings
    {
        /// <summary>
        /// The "Default" connection string of the configuration file, or null.
        /// </summary>
        public static string DefaultConnectionString => ConfigurationManager.ConnectionStrings["Default"]?.ConnectionString;

        /// <summary>
        /// A secret of the appSettings (such as the encryption key).
        /// </summary>
        public static string GetSecureAppSettingsValue(string key) => ConfigurationManager.AppSettings[key];
    }
}

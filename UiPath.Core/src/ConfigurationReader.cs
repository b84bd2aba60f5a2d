using System.Configuration;

namespace UiPath.Core
{
    /// <summary>
    /// Server switches read from the application's appSettings.
    /// </summary>
    public static class ConfigurationReader
    {
        public static string ReadKey(string key) => ConfigurationManager.AppSettings[key];

        private static bool ReadBool(string key, bool defaultValue) =>
            bool.TryParse(ReadKey(key), out var value) ? value : defaultValue;

        /// <summary>
        /// Tags every database command with the calling method (see the data layer's command interceptor).
        /// </summary>
        public static bool IsEFQueryDecoratorsEnabled => ReadBool("EF.QueryDecorators.Enabled", false);

        public static bool IsOrganizationUnitEnabled => ReadBool("OrganizationUnit.Enabled", false);

        public static bool AreHDRobotsEnabled => ReadBool("Robots.HighDensity.Enabled", false);

        public static string HelpUrl => ReadKey("HelpUrl");

        public static string MixpanelKey => ReadKey("MixpanelKey");

        /// <summary>
        /// Minutes a sign-in cookie lasts.
        /// </summary>
        public static int AuthCookieExpire => int.TryParse(ReadKey("Auth.Cookie.Expire"), out var minutes) ? minutes : 30;

        public static WindowsAuthSettings WindowsAuthSettings => new WindowsAuthSettings
        {
            Enabled = ReadBool("WindowsAuth.Enabled", false),
            Domain = ReadKey("WindowsAuth.Domain")
        };
    }

    public class WindowsAuthSettings
    {
        public bool Enabled { get; set; }

        public string Domain { get; set; }
    }
}

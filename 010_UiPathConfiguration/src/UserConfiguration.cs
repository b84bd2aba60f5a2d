/*
 * Builds fixed per-user paths: settings, layouts, caches and logs under the local application data
 * UiPath folder, projects and samples under the user's documents, and NuGet config and temp
 * locations. Unlike MachineConfiguration.ProductFolder, this root never switches to machine-wide
 * data.
 */
using System;
using System.IO;

namespace UiPath.Configuration
{
    public static class UserConfiguration
    {
        private const string ProductFolderName = "UiPath";
        public static readonly string ExecutorProfileName = "UiRobotStartup.Profile";
        public static readonly string StudioProfileName = "StudioStartup.Profile";
        /// <summary>
        /// Later fields combine with this one, so it must stay above them; static fields initialize
        /// in textual order and Path.Combine throws on a null part.
        /// </summary>
        public static readonly string ProductFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolderName);
        public static readonly string FavoriteActivitiesXml = Path.Combine(ProductFolder, "Favorites.xml");
        public static readonly string RecentActivitiesXml = Path.Combine(ProductFolder, "Recent.xml");
        public static readonly string LayoutFile = Path.Combine(ProductFolder, "Layout.xml");
        public static readonly string DebugLayoutFile = Path.Combine(ProductFolder, "Layout.debug.xml");
        public static readonly string ActivitiesPackagesFile = Path.Combine(ProductFolder, "Packages.xml");
        public static readonly string CacheFolder = Path.Combine(ProductFolder, ".cache");
        public static readonly string LogsFolder = Path.Combine(ProductFolder, "Logs");
        public static readonly string BatchedLogsPath = Path.Combine(LogsFolder, "execution_log_data");

        /// <summary>
        /// Combining a one-element array just returns that element, the UiPath folder inside the
        /// user's documents.
        /// </summary>
        public static readonly string DefaultProjectFolder = Path.Combine(new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ProductFolderName) });

        public static readonly string UserSamplesFolder = Path.Combine(DefaultProjectFolder, "Samples");

        public static readonly string NuGetConfig = "NuGet.Config";
        /// <summary>
        /// Sits under the roaming application data folder, not the local one used above.
        /// </summary>
        public static readonly string NuGetConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NuGet", NuGetConfig);
        public static readonly string NugetTempFolder = Path.Combine(Path.GetTempPath(), "nuget");
    }
}

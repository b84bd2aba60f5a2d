/*
 * Resolves machine-level paths and timeouts: folders beside the running assembly, a per-user
 * activities folder, and a data folder whose root depends on whether the robot Windows service is
 * registered. ProductFolder makes that choice once through IsServiceInstalled and caches it;
 * ProjectsFolder and RobotSettings read it during static initialization.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;

namespace UiPath.Configuration
{
    public static class MachineConfiguration
    {

        public static readonly int DefaultTimeout = 30000;
        public static readonly int ShortDefaultTimeout = 10000;
        private static string productFolder;
        public const string ProductName = "UiPath";

        public static readonly string RobotServiceName = "UiRobotSvc";
        private static readonly string ExecutingFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static readonly string DeployedPackages = Path.Combine(ExecutingFolder, @"Packages\packages.config");
        public static readonly string DeployedLibraryFolder = Path.Combine(ExecutingFolder, "Library");
        public static readonly string DeployedSamplesFolder = Path.Combine(DeployedLibraryFolder, "Samples");
        public static readonly string ProjectTemplatesFolder = Path.Combine(ExecutingFolder, "ProjectTemplates");
        
        public static readonly string ActivitiesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UiPath", "Activities");

        public static string ProductFolder
        {
            get
            {
                // Decided on first read only; installing or removing the service later does not
                // change the cached path.
                if (productFolder == null)
                {
                    // Service present: machine-wide common application data; otherwise the current
                    // user's local application data, each with UiPath appended.
                    if (IsServiceInstalled)
                    {
                        productFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    }
                    else
                    {
                        productFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    }
                    productFolder = Path.Combine(productFolder, ProductName);
                }

                return productFolder;
            }
        }

        /// <summary>
        /// Static fields initialize in textual order, so RobotServiceName must stay above these;
        /// otherwise the service lookup compares against null and falls back to the per-user
        /// folder.
        /// </summary>
        public static readonly string ProjectsFolder = Path.Combine(ProductFolder, "Projects");
        public static readonly string RobotSettings = Path.Combine(ProductFolder, "UiPath.settings");

        private static bool IsServiceInstalled
        {
            get
            {
                try
                {
                    return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == RobotServiceName) != null;
                }
                catch (Exception ex)
                {

                    // Any failure listing services counts as not installed, so ProductFolder falls
                    // back to the per-user folder.
                    Trace.TraceWarning("IsServiceInstalled exception : " + ex.Message);
                    return false;
                }
                
            }
        }
    }
}

using System;
using System.IO;
using System.Threading.Tasks;
using Abp.Dependency;

namespace UiPath.Core.NuGetServer
{
    /// <summary>
    /// Feeds served by this server: the packages folder is the appSetting "NuGet.Packages.Path"
    /// (default "NuGetPackages" in the application's data folder), the feeds are under the server's URL.
    /// </summary>
    public class NuGetRepositoryManager : INuGetRepositoryManager, ISingletonDependency
    {
        public string PackagesPath
        {
            get
            {
                var path = ConfigurationReader.ReadKey("NuGet.Packages.Path");
                return string.IsNullOrEmpty(path) ? Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory") ?? AppDomain.CurrentDomain.BaseDirectory, "NuGetPackages") : path;
            }
        }

        public Task<string> GetPackagesFeedUrlAsync(string defaultUrl)
        {
            return Task.FromResult(Combine(defaultUrl, "nuget/packages/"));
        }

        public string GetActivitiesFeedUrl(string defaultUrl)
        {
            return Combine(defaultUrl, "nuget/activities/");
        }

        private static string Combine(string baseUrl, string path)
        {
            return (baseUrl ?? string.Empty).TrimEnd('/') + "/" + path;
        }
    }
}

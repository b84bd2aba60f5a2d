using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NuGet;
using UiPath.Service.Core;
using static UiPath.Service.Messages.Remote;

namespace UiPath.Project.Deploy
{
    public interface INugetInstaller
    {
        /// <summary>
        /// Installs the package and its dependencies to the designated folder and returns the name and versions of the installed dependency packages.
        /// </summary>
        /// <param name="destinationFolder">The installation destination root folder.</param>
        /// <param name="name">Nuget package name.</param>
        /// <param name="version">Nuget package semver string.</param>
        /// <param name="ignoreDependencies">if true ignores the dependency packages</param>
        /// <returns>Names and minimum versions of the package dependencies.</returns>
        Task<Dictionary<string, Version>> Install(string destinationFolder, string name, string version, bool ignoreDependencies = false);
    }

    /// <summary>
    /// With a dispatcher, the feed URL is read from the service settings on every call; without
    /// one, the fixed URL passed in is used as is.
    /// </summary>
    public class NugetManager : INugetInstaller, INugetEnumerator
    {
        IMessageDispatcher _dispatcher;
        string _fixedNugetServerUrl;

        public NugetManager(IMessageDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public NugetManager(string fixedNugetServerUrl)
        {
            _fixedNugetServerUrl = fixedNugetServerUrl;
        }

        public async Task<Dictionary<string, Version>> Install(string destinationFolder, string name, string version, bool ignoreDependencies = false)
        {
            // A new repository is built on each call from the current URL, so a changed feed
            // setting takes effect on the next install.
            var manager = new PackageManager(NuGet.PackageRepositoryFactory.Default.CreateRepository(GetNugetServerUrl()), destinationFolder);
            return await Install(manager, name, version, ignoreDependencies);
        }

        public async Task<Dictionary<string, Version>> Install(PackageManager nugetPackageManager, string name, string version, bool ignoreDependencies)
        {
            // An invalid version string throws here, before anything is installed.
            var semanticVersion = NuGet.SemanticVersion.Parse(version);
            // InstallPackage is synchronous, so it runs on the thread pool to keep the caller
            // unblocked.
            await Task.Run(() =>
            {
                nugetPackageManager.InstallPackage(name, semanticVersion, ignoreDependencies, false);
            });
            // Dependencies are read from the locally installed copy. Only the lower bound of each
            // range is kept. If the same id appears in more than one dependency set, the highest
            // lower bound is kept; a dependency with no lower bound maps to null.
            var package = nugetPackageManager.LocalRepository.FindPackage(name, semanticVersion);
            return package.DependencySets.SelectMany(ds => ds.Dependencies).
                GroupBy(d => d.Id).
                ToDictionary(g => g.Key, g => g.Select(d => d.VersionSpec?.MinVersion?.Version).Max());
        }

        /// <summary>
        /// Returns available nuget packages in the following format: nuget package Id and highest available version for this package
        /// </summary>
        public Task<Dictionary<string, Version>> GetPackages()
        {
            // The loop keeps the highest version per id whatever the order. For example, A 1.0.0
            // and A 1.2.0 give A → 1.2.0. Only the numeric part is compared, so prerelease labels
            // do not count.
            var packages = NuGet.PackageRepositoryFactory.Default.CreateRepository(GetNugetServerUrl())
               .GetPackages().OrderBy(package => package.Version);
            Dictionary<string, Version> dictPackages = new Dictionary<string, Version>();
            foreach (var p in packages)
            {
                if (dictPackages.ContainsKey(p.Id))
                {
                    if (dictPackages[p.Id] < p.Version.Version)
                    {
                        dictPackages[p.Id] = p.Version.Version;
                    }
                }
                else
                {
                    dictPackages[p.Id] = p.Version.Version;
                }
            }
            // All work is done synchronously; the task is already complete when returned.
            return Task.FromResult(dictPackages);
        }

        private string GetNugetServerUrl()
        {
            // A null dispatcher means the fixed-URL constructor was used.
            if (_dispatcher == null)
            {
                return _fixedNugetServerUrl;
            }
            var dispatchResult = new GetSettingValueMsg(Models.SettingsName.ServerNugetUrl, null);
            // Blocks until the handler has filled Response. Failures surface wrapped in an
            // AggregateException.
            _dispatcher.DispatchMessage(dispatchResult).Wait();

            // Expands %VAR% references in the setting. A null setting value throws here.
            return Environment.ExpandEnvironmentVariables((string)dispatchResult.Response);
        }
    }

    public interface INugetEnumerator
    {
        Task<Dictionary<string, Version>> GetPackages();
    }
}

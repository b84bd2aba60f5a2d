/*
 * Packs a workflow project into a NuGet package and pushes it to the configured feed.
 * PackAndPublish calls Pack and then Push. Pack first recomputes the project's dependencies from
 * the installed activity packages, updates the project's version and saves the project. It then
 * writes a .nupkg with the project files into the user's temp folder. Push loads that file back
 * through a local repository and sends it to the server, whose source then replaces the package's
 * Location.
 */
using NuGet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using UiPath.Configuration;

namespace UiPath.Project.Deploy
{
    public class ProjectPackageManager
    {
        /// <summary>
        /// Renamed from lib.  We must respect NuGet target naming https://docs.microsoft.com/en-us/nuget/create-packages/creating-a-package#libraries-and-dependencies
        /// </summary>
        private static readonly string LibFolderName = Path.Combine("lib", "net45");

        /// <summary>
        /// This is the only instance, because the constructor is private.
        /// </summary>
        public static ProjectPackageManager Instance { get; } = new ProjectPackageManager();

        private ProjectPackageManager()
        {
            // Creating the folder here ensures it exists before any later work. CreateDirectory
            // does nothing if the folder is already there.
            Directory.CreateDirectory(MachineConfiguration.ProjectsFolder);
        }

        /// <summary>
        /// Gets the NuGet server url from the NuGet url provider.
        /// </summary>
        private string GetNuGetServerSetting()
        {
            // Environment variables written into the configured URL, such as %NAME%, are expanded
            // before the URL is used.
            return Environment.ExpandEnvironmentVariables(NuGetUrlProvider.Instance.NuGetServerUrl);
        }

        /// <summary>
        /// Packages and publishes the workflow project to the specified NuGet server.
        /// </summary>
        /// <param name="project">The project to be packaged and published.</param>
        /// <returns>
        /// The package was published online.
        /// </returns>
        public WorkflowProjectPackage PackAndPublish(WorkflowProject project, int timeoutMS)
        {
            // Pack returns the local file path in Location, and Push reads it from there. Location
            // is then overwritten with the feed source, so the caller gets the server location,
            // not the file.
            var pack = Pack(project);
            pack.Location = Push(pack, timeoutMS);
            return pack;
        }

        /// <summary>
        /// Processes the project and creates a  package.
        /// </summary>
        /// <returns>The created package, with the complete path and file name of the package file.</returns>
        private WorkflowProjectPackage Pack(WorkflowProject project)
        {
            // This has to run before the builder reads ProjectVersion, so the package carries the
            // updated version and the saved project holds the recomputed dependencies.
            UpdateProjectDefinition(project);

            // Spaces in the name become underscores in the Id, so "My Project" gives "My_Project".
            var objPackageBuilder = new PackageBuilder
            {
                Authors = { Environment.UserName },
                Version = new SemanticVersion(project.ProjectVersion),
                Id = project.Name.Replace(' ', '_'),
                Description = project.Description,
            };
            // Every file under the project directory, in all subfolders, goes into lib/net45,
            // except files under .screenshots.
            objPackageBuilder.PopulateFiles(project.ProjectDirectory,
                new[] { new ManifestFile { Source = @"**", Target = LibFolderName, Exclude = Path.Combine(".screenshots", "**") } });

            foreach (var d in project.Dependencies)
            {
                try
                {
                    // Each dependency gets its own set with no target framework, and its recorded
                    // version is an inclusive minimum. For example, key A with value 1.2.0 gives A
                    // >= 1.2.0. If building the entry throws, it is traced and skipped, and the
                    // pack goes on.
                    var dep = new[] { new PackageDependency(d.Key, new VersionSpec { MinVersion = new SemanticVersion(d.Value), IsMinInclusive = true }) };
                    objPackageBuilder.DependencySets.Add(new PackageDependencySet(
                        targetFramework: null,
                        dependencies: dep));
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            }
            Directory.CreateDirectory(UserConfiguration.NugetTempFolder);
            var packageFileName = Path.Combine(UserConfiguration.NugetTempFolder, objPackageBuilder.Id + ".nupkg");
            // FileMode.OpenOrCreate below does not truncate. Without this delete, a smaller new
            // package would keep stale trailing bytes from an earlier file with the same Id.
            if (File.Exists(packageFileName))
            {
                File.Delete(packageFileName);
            }
            try
            {
                using (var packageStream = File.Open(packageFileName, FileMode.OpenOrCreate))
                {
                    objPackageBuilder.Save(packageStream);
                }
            }
            catch
            {
                // If the save fails, the partly written file is removed and the exception
                // rethrown, so no broken package is left for Push.
                if (File.Exists(packageFileName))
                {
                    File.Delete(packageFileName);
                }
                throw;
            }
            return new WorkflowProjectPackage(objPackageBuilder.Id, objPackageBuilder.Version.Version, packageFileName);
        }

        private string Push(WorkflowProjectPackage pack, int timeout)
        {
            var server = new PackageServer(GetNuGetServerSetting(), "UiPath");

            // PushPackage takes an IPackage, so the folder holding the .nupkg is opened as a local
            // repository and the package is looked up by Id.
            var repo = PackageRepositoryFactory.Default.CreateRepository(Path.GetDirectoryName(pack.Location));
            var pkg = repo.FindPackage(pack.Id);
            // The file's byte length and the timeout in milliseconds are passed along with the
            // package.
            server.PushPackage(NuGetUrlProvider.Instance.NuGetApiKey, pkg, new FileInfo(pack.Location).Length, timeout, true);
            return server.Source;
        }

        static void UpdateProjectDefinition(WorkflowProject project)
        {
            // Order matters: the dependencies and version are set first, and Save runs last so
            // that both are persisted.
            var dependencies = GetAllDependencies();
            project.SetDependencies(dependencies);
            project.UpdateProjectVersion();
            project.Save();
        }

        static Dictionary<string, Version> GetAllDependencies()
        {
            var packages = GetFirstLevelPackages();
            // Packages that share an Id collapse to their highest version, so A 1.0 and A 2.1 give
            // A → 2.1.
            var depedendencies = packages.GroupBy((p) => p.Id).ToDictionary(
                g => g.Key,
                g => g.Max(p => p.Version.Version)
                );
            return depedendencies;
        }

        private static IEnumerable<IPackage> GetFirstLevelPackages()
        {
            var packages = ActivityPackageManager.Instance.ActivitiesRepository.GetPackages().ToList();
            // This gathers the Id of every package that some installed package names as a
            // dependency. Versions are ignored here.
            var dependeciesPackages = new HashSet<string>(packages.SelectMany(pack => pack.DependencySets).SelectMany(dependencySet => dependencySet.Dependencies).Select(dep => dep.Id));
            // A package is first level when no installed package depends on it. If A depends on B
            // and both are installed, only A remains.
            var firstLevelPackages = packages.Where((pack) => !dependeciesPackages.Contains(pack.Id));
            return firstLevelPackages;
        }
    }

    /// <summary>
    /// Location holds the local .nupkg path after Pack and the feed source after PackAndPublish.
    /// </summary>
    public class WorkflowProjectPackage
    {
        public string Location { get; set; }
        public string Id { get; set; }
        public Version Version { get; set; }
        public bool IsInstalled { get; set; }

        public WorkflowProjectPackage()
        {
        }

        public WorkflowProjectPackage(string packageId, Version version, string path)
        {
            Location = path;
            Id = packageId;
            Version = version;
        }
    }
}

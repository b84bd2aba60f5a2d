/*
 * Manages activity packages held as a NuGet local repository in one folder: it installs packages
 * from another folder, lists the assembly files they reference, and loads those assemblies to find
 * activity types, run designer metadata registration and resolve assemblies by name. The list of
 * paths is cached; InstallStudioPackages and each load pass rebuild it, and InstalledAssemblies
 * fills it on first read.
 */
using NuGet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UiPath.Configuration;

namespace UiPath.Project
{
    /// <summary>
    /// The installed activity packages: a local NuGet repository whose packages are expanded
    /// in the activities folder.
    /// </summary>
    public class ActivityPackageManager
    {
        /// <summary>
        /// Shared instance over the machine's activities folder; ResolveAssembly always uses it,
        /// whatever other instances exist.
        /// </summary>
        public static ActivityPackageManager Instance { get; } = new ActivityPackageManager(MachineConfiguration.ActivitiesFolder);

        private readonly DefaultPackagePathResolver _pathResolver;

        public LocalPackageRepository ActivitiesRepository { get; }

        public ActivityPackageManager(string activitiesFolder)
        {
            Directory.CreateDirectory(activitiesFolder);
            _pathResolver = new DefaultPackagePathResolver(activitiesFolder);
            ActivitiesRepository = new LocalPackageRepository(_pathResolver, new PhysicalFileSystem(activitiesFolder));
        }

        /// <summary>
        /// Finds, among the installed packages, the assembly a XAML namespace of the form
        /// "clr-namespace:Ns;assembly=Name" names. Returns null when none holds it.
        /// </summary>
        public string FindAssembly(string xamlNamespace, string typeName)
        {
            // For "clr-namespace:My.Ns;assembly=My.Lib" the parts split on ';' give
            // "assembly=My.Lib", so fileName becomes "My.Lib.dll"; a null namespace, or one with
            // no assembly part, returns null. The prefix match is case-sensitive.
            var assemblyPart = xamlNamespace?.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("assembly=", System.StringComparison.Ordinal));
            if (assemblyPart == null)
                return null;
            var fileName = assemblyPart.Substring("assembly=".Length) + ".dll";

            // The first package that references that file name, in any letter case, and has the
            // file on disk wins.
            foreach (var package in ActivitiesRepository.GetPackages())
            {
                var reference = package.AssemblyReferences.FirstOrDefault(a => string.Equals(a.Name, fileName, System.StringComparison.OrdinalIgnoreCase));
                if (reference == null)
                    continue;
                var path = Path.Combine(ActivitiesRepository.Source, _pathResolver.GetPackageDirectory(package), reference.Path);
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        private List<string> _installedAssemblies;

        /// <summary>The assembly files of the installed packages.</summary>
        public IReadOnlyList<string> InstalledAssemblies => _installedAssemblies ?? RefreshInstalledAssembliesList();

        /// <summary>
        /// Each path is the source folder, then the package directory, then the reference's path
        /// inside it; a referenced file missing on disk is left out.
        /// </summary>
        public IReadOnlyList<string> RefreshInstalledAssembliesList() =>
            _installedAssemblies = ActivitiesRepository.GetPackages().ToList()
                .SelectMany(package => package.AssemblyReferences.Select(reference =>
                    Path.Combine(ActivitiesRepository.Source, _pathResolver.GetPackageDirectory(package), reference.Path)))
                .Where(File.Exists)
                .ToList();

        /// <summary>Installs the packages found in a folder that are not installed yet.</summary>
        public void InstallStudioPackages(string packagesFolder)
        {
            if (!Directory.Exists(packagesFolder))
                return;
            // Reads from the given folder and installs into the activities repository, expanding
            // files under its source folder.
            var packageManager = new PackageManager(new LocalPackageRepository(packagesFolder), _pathResolver, new PhysicalFileSystem(ActivitiesRepository.Source), ActivitiesRepository);
            // Skips a package whose id and version are already installed; the two true arguments
            // ignore dependencies and allow prerelease versions.
            foreach (var package in new LocalPackageRepository(packagesFolder).GetPackages().ToList())
                if (!ActivitiesRepository.Exists(package))
                    packageManager.InstallPackage(package, true, true);
            RefreshInstalledAssembliesList();
        }

        /// <summary>Resolves an assembly the process asks for from the installed packages, by simple name.</summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var path = Instance.InstalledAssemblies.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase));
            return path == null ? null : Assembly.LoadFrom(path);
        }

        /// <summary>Runs the designer metadata registration (IRegisterMetadata) of every installed assembly.</summary>
        public Task RegisterMetadata() => Task.Run(() =>
        {
            // Only non-abstract types with a public parameterless constructor are created; an
            // exception from Register fails the returned task.
            foreach (var assembly in LoadInstalledAssemblies())
                foreach (var type in ExportedTypes(assembly).Where(t => typeof(System.Activities.Presentation.Metadata.IRegisterMetadata).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                    ((System.Activities.Presentation.Metadata.IRegisterMetadata)Activator.CreateInstance(type)).Register();
        });

        /// <summary>Hands over the public activity types of each installed assembly, one assembly at a time.</summary>
        public Task LoadActivityTypesAsync(Action<IEnumerable<Type>> onAssemblyTypesLoaded) => Task.Run(() =>
        {
            // The callback runs on a thread-pool thread once per loaded assembly, with its
            // non-abstract, non-generic-definition Activity types.
            foreach (var assembly in LoadInstalledAssemblies())
                onAssemblyTypesLoaded(ExportedTypes(assembly).Where(t => typeof(System.Activities.Activity).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition).ToList());
        });

        private IEnumerable<Assembly> LoadInstalledAssemblies()
        {
            foreach (var path in RefreshInstalledAssembliesList())
            {
                Assembly assembly = null;
                // The load sits apart from the yield because an iterator cannot yield inside a try
                // that has a catch; failures are traced and the file skipped.
                try { assembly = Assembly.LoadFrom(path); }
                catch (Exception e) { System.Diagnostics.Trace.TraceWarning($"Cannot load {path}: {e.Message}"); }
                if (assembly != null)
                    yield return assembly;
            }
        }

        private static IEnumerable<Type> ExportedTypes(Assembly assembly)
        {
            // When some types fail to load, the ones that did are still returned, minus the null
            // entries; any other failure yields no types.
            try { return assembly.GetExportedTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null && t.IsPublic); }
            catch (Exception) { return Enumerable.Empty<Type>(); }
        }
    }
}

using NuGet;
using System.IO;
using System.Linq;
using UiPath.Configuration;

namespace UiPath.Project
{
    /// <summary>
    /// The installed activity packages: a local NuGet repository whose packages are expanded
    /// in the activities folder.
    /// </summary>
    public class ActivityPackageManager
    {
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
            var assemblyPart = xamlNamespace?.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("assembly=", System.StringComparison.Ordinal));
            if (assemblyPart == null)
                return null;
            var fileName = assemblyPart.Substring("assembly=".Length) + ".dll";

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
    }
}

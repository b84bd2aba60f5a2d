/*
 * Holds the inputs for installing one package: the package, the NuGet sources to restore from and
 * the root folder, plus optional logger, cancellation and XAML-related flags. The destination
 * folder, and from it the .nupkg, hash and lib/net45 paths, all come from the package and the root
 * folder.
 */
using NuGet.Common;
using NuGet.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UiPath.NuGet;

namespace UiPath.Service.Core
{
    public class InstallProjectCommand
    {
        public InstallProjectCommand(Package package, IEnumerable<PackageSource> sources, string rootFolder)
        {
            Package = package;
            Sources = sources ?? throw new ArgumentNullException(nameof(sources));
            RootFolder = rootFolder ?? throw new ArgumentNullException(nameof(rootFolder));
            // Computed once, so every later path helper uses the same folder derived from Package
            // and RootFolder.
            DestinationFolder = InstallPackageCommand.GetPackageFolder(Package, RootFolder);
        }

        public Package Package { get; }
        public IEnumerable<PackageSource> Sources { get; }
        public ILogger Logger { get; set; } = null;
        public bool SecureXaml { get; set; } = true;
        public bool RedirectOldCoreActivities { get; set; } = true;
        public string RootFolder { get; }
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        internal string DestinationFolder { get; }

        internal string GetNupkgFileName() => InstallPackageCommand.GetNupkgFileName(DestinationFolder, Package.Id, Package.Version);

        /// <summary>
        /// The hash file sits beside the .nupkg under the same name plus ".sha512".
        /// </summary>
        internal string GetHashFileName() => GetNupkgFileName() + ".sha512";

        internal static string GetProjectFolder(string destinationFolderName) => Path.Combine(destinationFolderName, "lib", "net45");
    }
}

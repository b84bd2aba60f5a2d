/*
 * Installs a project package into its destination folder and returns the workflow model with the
 * resolved packages and assemblies. Calls for the same parent folder are serialized, and the work
 * runs off the caller's thread inside a telemetry operation. A project that asks for secure XAML
 * and is not installed yet goes into a folder restricted to the thread identity, and its XAML and
 * nupkg files stay restricted. The result may then be reinstalled to replace an old core assembly,
 * and configured assemblies and the project package itself are filtered out.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using UiPath.NuGet;
using UiPath.Robot.Activities.Api;
using UiPath.Service.Core;
using UiPath.Service.Core.Utils;
using UiPath.Service.Impl.Packages;
using UiPath.Service.Interfaces;
using UiPath.Service.Logging;
using UiPath.Service.Utils;
using UiPath.Shared.Activities;
using UiPath.Robot.Activities;
using NuGet.Packaging.Core;

namespace UiPath.Service.Impl
{
    public class ProjectInstaller : IProjectInstaller
    {
        private readonly IPackageManager _packageManager;
        private readonly IRobotTelemetryClient _telemetryClient;
        /// <summary>
        /// `Install` keys this lock on the lowercased parent of the destination folder, so commands
        /// whose paths differ only in letter case still wait for each other.
        /// </summary>
        private readonly ReentrancyKeyLocker _keyLocker = new ReentrancyKeyLocker();

        /// <summary>
        /// Keys of the `excludedAssemblies` config section, or an empty array when the section is
        /// absent. `InstallInternal` matches each key as a case-insensitive substring of an
        /// assembly path.
        /// </summary>
        private static readonly string[] ExcludedAssemblies = ((ConfigurationManager.GetSection("excludedAssemblies") as System.Collections.Specialized.NameValueCollection) ?? new System.Collections.Specialized.NameValueCollection()).AllKeys;

        public ProjectInstaller(IPackageManager packageManager, IRobotTelemetryClient telemetryClient)
        {
            _packageManager = packageManager ?? throw new ArgumentNullException(nameof(packageManager));
            _telemetryClient = telemetryClient;
        }

        public async Task<ProjectItems> Install(InstallProjectCommand installCommand)
        {
            var destinationFolderName = installCommand.DestinationFolder;
            InstallPackagesResult installResult;
            using (await _keyLocker.LockAsync(Path.GetDirectoryName(destinationFolderName).ToLower()))
            {
                // The install runs through `Task.Run` while the lock is held, so the lock is
                // released only after the whole installation has finished or failed.
                installResult = await Task.Run(() => InstallWithTelemetry(installCommand));
            }

            var projectFolder = InstallProjectCommand.GetProjectFolder(destinationFolderName);
            // The workflow model takes the package id and version from the command, and its folder
            // from `GetProjectFolder`, not from the install result.
            var workflowModel = new UiPath.Models.WorkflowFileInfo(installCommand.Package.Id, installCommand.Package.Version, projectFolder);
            return new ProjectItems(workflowModel, installResult);
        }

        private async Task<InstallPackagesResult> InstallWithTelemetry(InstallProjectCommand installCommand)
        {
            var operation = new InstallPackageTelemetryOperation();
            return await _telemetryClient.WithTelemetry<InstallPackagesResult>(
                () => InstallInternal(installCommand),
                operation,
                result => operation.Dependencies = result.Packages.Select(p => p.ToString()).ToList());
        }

        private async Task<InstallPackagesResult> InstallInternal(InstallProjectCommand installCommand) 
        {
            // This runs first, so a broken project folder is removed before `IsInstalled` checks
            // for the hash file.
            FixMissingNupkg(installCommand.DestinationFolder);
            // Protection is applied only on a fresh secure install. An already installed project,
            // or one with `SecureXaml` off, goes through the plain `InstallCore`.
            var installResult = IsInstalled(installCommand) || !installCommand.SecureXaml
                ? await InstallCore(installCommand)
                : await InstallAndProtect(installCommand);
            return (await RedirectOldCoreAssemblies(installResult, installCommand))
                .ExcludingAssemblies(a => ExcludedAssemblies.Any(legacy => a.IndexOf(legacy, StringComparison.OrdinalIgnoreCase) >= 0))
                .ExcludingPackage(installCommand.Package);
        }

        public bool IsInstalled(InstallProjectCommand installCommand) => IsInstalledInternal(installCommand);

        /// <summary>
        /// A project counts as installed only when its hash file exists. `InstallCore` also uses
        /// this check to judge success.
        /// </summary>
        internal static bool IsInstalledInternal(InstallProjectCommand installCommand) => File.Exists(installCommand.GetHashFileName());

        private async Task<InstallPackagesResult> InstallAndProtect(InstallProjectCommand installCommand)
        {
            var destinationFolderName = installCommand.DestinationFolder;
            // An existing destination is wiped so that it can be created again with the restricted
            // permissions. Otherwise only the parent is created, and the destination itself is
            // created by `CreatePrivateFolder`.
            if (Directory.Exists(destinationFolderName))
            {
                Directory.Delete(destinationFolderName, true);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFolderName));
            }

            var destinationFolder = CreatePrivateFolder(destinationFolderName);
            try
            {
                var result = await InstallCore(installCommand);
                MakeXamlsAndNupkgPrivate(destinationFolder, new FileInfo(installCommand.GetNupkgFileName()));
                // The folder is opened up again only after the XAML and nupkg files have been
                // given protected rules, so those files keep their restriction.
                MakePublic(destinationFolder);
                return result;
            }
            catch
            {
                // On any failure, the partly installed, restricted tree is removed before the
                // exception is rethrown.
                FileUtils.DeleteDirectoryTree(destinationFolderName);
                throw;
            }
        }

        private void FixMissingNupkg(string destinationFolderName)
        {
            // The check looks at the parent of the destination. If it exists but none of its
            // subfolders holds a file named by `NupkgMetadataFileExtension`, the whole parent tree
            // is deleted so that the install starts from an empty folder.
            var projectFolder = new DirectoryInfo(Path.GetDirectoryName(destinationFolderName));
            if (!projectFolder.Exists
                || projectFolder.EnumerateDirectories().Any(dir => File.Exists(Path.Combine(dir.FullName, PackagingCoreConstants.NupkgMetadataFileExtension))))
            {
                return;
            }
            FileUtils.DeleteDirectoryTree(projectFolder.FullName);
        }

        private async Task<InstallPackagesResult> RedirectOldCoreAssemblies(InstallPackagesResult installResult, InstallProjectCommand installCommand)
        {
            // Nothing is redone unless redirection is requested and some resolved assembly path
            // ends in `UiPath.Core.dll`.
            if (!installCommand.RedirectOldCoreActivities || !installResult.Assemblies.Any(IsOldCoreAssembly))
                return installResult;

            // The old core activities folder under `RootFolder` is deleted so that the next
            // `InstallCore` has to resolve it again; if the old assembly still appears afterwards,
            // the install fails.
            FileUtils.DeleteDirectoryTree(Path.Combine(installCommand.RootFolder, "uipath.core.activities"));
            var result = await InstallCore(installCommand);
            if (result.Assemblies.Any(IsOldCoreAssembly))
                throw new Exception(Properties.Resources.Robot_CannotUpgradeCoreActivities);
            return result;
        }

        private async Task<InstallPackagesResult> InstallCore(InstallProjectCommand installCommand)
        {
            var package = installCommand.Package;
            var errorLogger = new AggregateErrorsLogger();
            // The range `[version]` pins the exact version of the package. The initializer then
            // sets `DestinationFolder` to `RootFolder`, in place of the value given to the
            // constructor.
            var installPackageCommand = new InstallPackageCommand(installCommand.Package.ToString(), installCommand.DestinationFolder, installCommand.Sources, new[]{new UiPath.NuGet.Package(package.Id, $"[{package.Version}]")})
            {
                ContentOnly = true,
                Logger = installCommand.Logger ?? errorLogger,
                DestinationFolder = installCommand.RootFolder,
                CancellationToken = installCommand.CancellationToken
            };

            var installResult = await _packageManager.InstallPackages(installPackageCommand);
            // Success is judged by the hash file on disk, not by the package manager's result. The
            // collected errors, joined by newlines, become the inner exception.
            if (!IsInstalled(installCommand))
            {
                var innerException = errorLogger.ErrorMessages.IsEmpty ? null : new Exception(string.Join(Environment.NewLine, errorLogger.ErrorMessages));
                throw new Exception(string.Format(Properties.Resources.Robot_FailedInstallPackage, package.Id, package.Version), innerException);
            }

            return installResult;
        }

        /// <summary>
        /// Case-insensitive suffix match: `lib\UiPath.Core.dll` matches, while
        /// `UiPath.Core.Activities.dll` does not.
        /// </summary>
        private bool IsOldCoreAssembly(string assembly) => assembly.EndsWith("UiPath.Core.dll", StringComparison.OrdinalIgnoreCase);

        private void MakeXamlsAndNupkgPrivate(DirectoryInfo destinationFolder, FileInfo nupkgFile)
        {
            var security = FileUtils.FullControlForThreadIdentity<FileSecurity>();
            foreach (var file in destinationFolder.EnumerateFiles("*.xaml", SearchOption.AllDirectories)
                .Concat(new[] { nupkgFile }))
            {
                // Protection is turned on without copying the inherited rules, so each file keeps
                // only the explicit rules of the thread-identity security object.
                security.SetAccessRuleProtection(true, false);
                file.SetAccessControl(security);
            }
        }

        private static DirectoryInfo CreatePrivateFolder(string path) => Directory.CreateDirectory(path, FileUtils.FullControlForThreadIdentity<DirectorySecurity>());

        private void MakePublic(DirectoryInfo destination)
        {
            var accessSecurity = new DirectorySecurity();
            // Turning protection off lets the folder inherit its parent's permissions again. The
            // new security object carries no explicit rules of its own.
            accessSecurity.SetAccessRuleProtection(false, true);
            destination.SetAccessControl(accessSecurity);
        }

        public static AuthorizationRuleCollection GetAccessRules(FileSystemSecurity sourceSecurity)
        {
            // Returns both explicit and inherited rules, with each identity expressed as an
            // `NTAccount` name.
            return sourceSecurity.GetAccessRules(includeExplicit: true, includeInherited: true, targetType: typeof(NTAccount));
        }
    }
}

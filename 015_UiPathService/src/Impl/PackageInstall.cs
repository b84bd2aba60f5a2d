using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NuGet;
using UiPath.Configuration;
using UiPath.Models;
using UiPath.Project.Deploy;
using UiPath.Service.Core;
using UiPath.Service.Interfaces;
using static UiPath.Service.Messages.Remote;

namespace UiPath.Service.Interfaces
{
    /// <summary>
    /// What an install gives: the installed package and the folder holding its project.
    /// </summary>
    public class ProjectItems
    {
        public ProjectItems(WorkflowFileInfo nugetPackage)
        {
            NugetPackage = nugetPackage;
        }

        public WorkflowFileInfo NugetPackage { get; }
    }
}

namespace UiPath.Service.Core
{
    /// <summary>
    /// One package to install, by id and version.
    /// </summary>
    public class InstallProjectCommand
    {
        public InstallProjectCommand(string packageId, string packageVersion)
        {
            PackageId = packageId ?? throw new ArgumentNullException(nameof(packageId));
            PackageVersion = packageVersion ?? throw new ArgumentNullException(nameof(packageVersion));
        }

        public string PackageId { get; }
        public string PackageVersion { get; }
    }
}

namespace UiPath.Service.Impl
{
    /// <summary>
    /// Installs process packages from the robot's feed into {root}/{id}.{version}, the layout the
    /// package manager gives.
    /// </summary>
    internal class NugetProjectInstaller : IProjectInstaller
    {
        private readonly INugetInstaller _installer;

        public NugetProjectInstaller(INugetInstaller installer, string rootFolder = null)
        {
            _installer = installer;
            RootFolder = rootFolder ?? MachineConfiguration.ProjectsFolder;
        }

        public string RootFolder { get; }

        /// <summary>
        /// The folder of the installed package (its own version string names it, so 1.0.2.0 finds
        /// 1.0.2), or where it would go.
        /// </summary>
        public string GetPackageFolder(string packageId, string packageVersion)
        {
            var installed = Directory.Exists(RootFolder) ? new LocalPackageRepository(RootFolder).FindPackage(packageId, SemanticVersion.Parse(packageVersion)) : null;
            return installed != null ? new DefaultPackagePathResolver(RootFolder).GetInstallPath(installed) : Path.Combine(RootFolder, $"{packageId}.{packageVersion}");
        }

        public async Task<ProjectItems> Install(InstallProjectCommand installCommand)
        {
            if (!IsInstalled(installCommand))
            {
                await _installer.Install(RootFolder, installCommand.PackageId, installCommand.PackageVersion);
            }
            return new ProjectItems(new WorkflowFileInfo(installCommand.PackageId, installCommand.PackageVersion,
                GetPackageFolder(installCommand.PackageId, installCommand.PackageVersion)));
        }

        public bool IsInstalled(InstallProjectCommand installCommand)
            => Directory.Exists(GetPackageFolder(installCommand.PackageId, installCommand.PackageVersion));
    }

    partial class PackageProvider
    {
        /// <summary>
        /// Removes the installed package folder; a package that is not installed is left alone.
        /// </summary>
        private Task OnDeletePackage(IMessage msg, CancellationToken ct)
        {
            var package = ((DeletePackageMsg)msg).Value;
            if (_projectInstaller is NugetProjectInstaller installer)
            {
                var folder = installer.GetPackageFolder(package.PackageId, package.PackageVersion);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            return Task.FromResult(0);
        }
    }
}

/*
 * Installs processes for a given user, and lists or publishes to NuGet feeds. Installation builds
 * an InstallProjectCommand from the process, its sources and a per-user root folder, then hands it
 * to the project installer. The feed list comes from Orchestrator when connected and from the
 * offline feed settings otherwise. Orchestrator purposes, authentication kinds and publish
 * settings are mapped to NuGetFeed values. Publishing only targets a feed Orchestrator reported,
 * matched by URL.
 */
using NuGet.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.NuGet;
using UiPath.Service.Core;
using UiPath.Service.Core.Orchestrator.Models;
using UiPath.Service.Core.Utils;
using UiPath.Service.Interfaces;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Properties;
using UiPath.Service.Settings;
using UiPath.Service.Utils;
using UiPath.Shared;
using FeedType = UiPath.Models.NuGetFeed.FeedType;

namespace UiPath.Service.Impl
{
    internal class NetFrameworkPackageService : PackageService, INetFrameworkPackageService
    {
        private readonly IProjectInstaller _projectInstaller;
        /// <summary>
        /// Caches each user's expanded installation folder so the expansion happens once per user.
        /// Access is guarded by locking on the dictionary itself in GetRootInstallationFolder.
        /// </summary>
        private readonly Dictionary<UserIdentity, string> _expandedPackagesInstallationFolders = new Dictionary<UserIdentity, string>();

        public NetFrameworkPackageService(IOrchestratorState orchestratorState, IProjectInstaller projectInstaller, IRobotSettings robotSettings)
            : base(orchestratorState, robotSettings)
        {
            _projectInstaller = projectInstaller;
            FileUtils.SafeCreateDirectory(_connectionSettings.OfflineProcessesFeed);
        }

        private string GetRootInstallationFolder(ImpersonableIdentity identity)
        {
            lock (_expandedPackagesInstallationFolders)
            {
                // The folder setting is expanded with that user's environment, so a %LOCALAPPDATA%
                // part resolves inside their profile. The first result is then reused, even if the
                // setting later changes.
                return _expandedPackagesInstallationFolders.GetOrAdd(identity.UserIdentity,
                    _ => FileUtils.ExpandEnvironmentVariablesForUser(identity.WindowsIdentity, _robotSettings.UnexpandedPackagesInstallationFolder));
            }
        }

        public override async Task<ProjectItems> InstallProcess(PublishedProcess process, ImpersonableIdentity identity, IRobot robot = null, CancellationToken ct = default)
        {
            var sources = GetSources(process, robot);
            // Secure XAML is on only when the setting does not disable it and the service runs
            // privileged. In a non-privileged service it is always off.
            var command = new InstallProjectCommand(process.ToPackage(), sources, GetRootInstallationFolder(identity)) { CancellationToken = ct, SecureXaml = !_robotSettings.DisableSecureXaml && ServiceDeployment.IsPrivilegedService };
            var projectItems = await _projectInstaller.Install(command);
            return projectItems;
        }

        public Task<IReadOnlyCollection<NuGetFeed>> GetNuGetFeeds(CancellationToken ct = default)
        {
            // The feeds are copied into an array at call time. The work is synchronous and
            // returned as an already completed task.
            return Task.FromResult<IReadOnlyCollection<NuGetFeed>>((_orchestratorState.IsConnected() ? GetFeedsConnected() : GetFeedsDisconnected()).ToArray());
        }

        private IEnumerable<NuGetFeed> GetFeedsConnected()
        {
            // Orchestrator feeds are always flagged OrchestratorProvided and carry the publish API
            // key, whatever publish method is chosen.
            return OrchestratorFeeds.Select(f => new NuGetFeed
            {
                Url = f.Url,
                DisplayName = f.DisplayName,
                Type = ToFeedType(f.PackagePurpose),
                OrchestratorProvided = true,
                Authentication = ToAuthType(f.AuthenticationType),
                PublishMethod = ToPublishMethod(f.PublishRelativeUrl, f.PublishApiKey),
                ApiKey = f.PublishApiKey,
            });
        }

        /// <summary>
        /// Yields zero, one or two feeds, skipping any whose URL setting is null or empty. Only the
        /// processes feed gets an API key.
        /// </summary>
        private IEnumerable<NuGetFeed> GetFeedsDisconnected()
        {
            if (!_connectionSettings.OfflineProcessesFeed.IsNullOrEmpty())
            {
                yield return new NuGetFeed
                {
                    Url = _connectionSettings.OfflineProcessesFeed,
                    Type = FeedType.Processes,
                    Authentication = NuGetFeed.AuthenticationForRestore.ApiKey,
                    PublishMethod = NuGetFeed.PackagePublishMethod.ApiKey,
                    ApiKey = _connectionSettings.OfflineProcessesFeedApiKey
                };
            }
            if (!_connectionSettings.OfflineActivitiesFeed.IsNullOrEmpty())
            {
                yield return new NuGetFeed
                {
                    Url = _connectionSettings.OfflineActivitiesFeed,
                    Type = FeedType.Activities,
                    Authentication = NuGetFeed.AuthenticationForRestore.ApiKey,
                    PublishMethod = NuGetFeed.PackagePublishMethod.ApiKey
                };
            }
        }

        public async Task PublishPackage(string feedUrl, string packagePath, ImpersonableIdentity identity, IRobot robot, int timeoutSeconds, CancellationToken ct = default)
        {
            // A zero or negative timeout, e.g. -1, becomes 30 seconds.
            if (timeoutSeconds <= 0)
            {
                timeoutSeconds = 30;
            }
            // Only feeds Orchestrator reported can be published to. The URL match ignores case.
            var feed = OrchestratorFeeds.FirstOrDefault(f => f.Url.Equals(feedUrl, StringComparison.OrdinalIgnoreCase));
            if (feed == null)
            {
                throw new Exception(Resources.Robot_PublishToOrchestratorNotAvailable);
            }
            if (ServiceDeployment.IsPrivilegedService)
            {
                // Opening the file for read while impersonating the caller throws if that user
                // cannot read it. This happens before the service uploads the package under its
                // own account.
                using (identity.WindowsIdentity.Impersonate())
                {
                    using (new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                }
            }
            await _orchestratorState.Client.PublishPackageAsync(feed.PublishRelativeUrl, packagePath, robot.Details.RobotKey, timeoutSeconds, ct);
        }

        internal static FeedType ToFeedType(PackagePurpose purpose)
        {
            switch (purpose)
            {
                case PackagePurpose.Process:
                    return FeedType.Processes;
                case PackagePurpose.Library:
                    return FeedType.Activities;
            }
            // Any other purpose has no feed type and throws.
            throw new InvalidOperationException();
        }

        private NuGetFeed.AuthenticationForRestore ToAuthType(FeedAuthentication auth)
        {
            switch (auth)
            {
                case FeedAuthentication.Default:
                    // Default means Orchestrator credentials when the client's version manager
                    // reports authentication available, else anonymous.
                    return _orchestratorState.Client.VersionManager.AuthenticationAvailable ? NuGetFeed.AuthenticationForRestore.Orchestrator : NuGetFeed.AuthenticationForRestore.Anonymous;
                case FeedAuthentication.Anonymous:
                    return NuGetFeed.AuthenticationForRestore.Anonymous;
                case FeedAuthentication.ApiKey:
                    return NuGetFeed.AuthenticationForRestore.ApiKey;
            }
            throw new InvalidOperationException();
        }

        internal static NuGetFeed.PackagePublishMethod ToPublishMethod(string publishUrl, string publishApiKey)
        {
            // A publish URL wins over an API key. With both set the result is Orchestrator, with
            // only a key it is ApiKey, and with neither it is Local.
            if (!publishUrl.IsNullOrEmpty())
            {
                return NuGetFeed.PackagePublishMethod.Orchestrator;
            }
            if (!publishApiKey.IsNullOrEmpty())
            {
                return NuGetFeed.PackagePublishMethod.ApiKey;
            }
            return NuGetFeed.PackagePublishMethod.Local;
        }
    }
}

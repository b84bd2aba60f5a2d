using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UiPath.Core.Exceptions;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;

namespace UiPath.Core.Services
{
    /// <summary>
    /// Releases (a package deployed to an environment) and their versions.
    /// </summary>
    public class ReleasesManager : EntityManager<UiRelease>
    {
        private readonly ProcessesManager _processesManager;

        public ReleasesManager(IReleasesRepository repository, ProcessesManager processesManager)
            : base(repository)
        {
            _processesManager = processesManager;
        }

        public override IQueryable<UiRelease> FindAll(string[] navigationProperties = null, bool changeTracking = false)
        {
            return base.FindAll((navigationProperties ?? new string[0]).Union(new[] { nameof(UiRelease.Versions) }).ToArray(), changeTracking);
        }

        /// <summary>
        /// Moves the release to the version when it differs from its current one; the other
        /// fields are saved as given.
        /// </summary>
        public async Task UpdateAsync(UiRelease release, string processVersion)
        {
            var stored = await Repository.GetAsync(release.Id, new[] { nameof(UiRelease.Versions) }, false);
            stored.Name = release.Name;
            stored.Description = release.Description;
            stored.EnvironmentId = release.EnvironmentId;
            stored.ProcessKey = release.ProcessKey;
            if (!string.IsNullOrEmpty(processVersion) && stored.CurrentVersion?.VersionNumber != processVersion)
            {
                stored.Versions.Add(new UiReleaseVersion { ReleaseId = stored.Id, VersionNumber = processVersion, CreationTime = Abp.Timing.Clock.Now });
            }

            await Repository.UpdateAsync(stored);
        }

        /// <summary>
        /// Throws NotFoundException when no release has the key or its package is gone.
        /// </summary>
        public void ValidateReleaseAndProcessExistence(string releaseKey)
        {
            Guid.TryParse(releaseKey, out var key);
            ValidateProcess(GetInstance(r => r.Key == key));
        }

        public void ValidateReleaseAndProcessExistence(long releaseId)
        {
            ValidateProcess(GetInstance(r => r.Id == releaseId));
        }

        private void ValidateProcess(UiRelease release)
        {
            if (release == null)
            {
                throw new NotFoundException(typeof(UiRelease));
            }

            if (!_processesManager.IsPackageDefined(release.ProcessKey))
            {
                throw new NotFoundException("The package {0} is not available anymore.", release.ProcessKey);
            }
        }

        /// <summary>
        /// Marks each release whose package version is gone as deleted, and each version that is
        /// the package's latest.
        /// </summary>
        public void AppendProcessesToReleases(List<UiRelease> releases)
        {
            foreach (var release in releases)
            {
                var versions = _processesManager.GetVersions(release.ProcessKey);
                var latest = versions.FirstOrDefault()?.Version;
                release.IsProcessDeleted = release.CurrentVersion == null || versions.All(v => v.Version != release.CurrentVersion.VersionNumber);
                foreach (var version in release.Versions ?? new List<UiReleaseVersion>())
                {
                    version.IsLatestVersion = string.Equals(version.VersionNumber, latest, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }
}

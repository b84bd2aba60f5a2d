/*
 * Handles releases: creating them with a first version and a new key, updating, deleting, listing
 * with filtering, sorting and paging, and moving a release between process versions. Update,
 * version change and rollback first check that the release's process package is still defined and
 * that no jobs are running for it. Delete checks only for running jobs. Listing translates DTO
 * expand names into entity include paths, and it attaches process information when the requested
 * fields or expands need version data. Robots can be matched to the releases of their environment
 * as published process descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.UI;
using UiPath.Application.Dto;
using UiPath.Application.Extensions;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Resources;
using AutoMapper;
using UiPath.Core;
using UiPath.Core.Services;
using UiPath.Core.Exceptions;
using UiPath.Core.Helpers;
using UiPath.Core.Model;
using UiPath.Application.Interfaces;
using UiPath.Application.Dto.Releases;
using UiPath.Core.Audit.Interfaces;

namespace UiPath.Application.Services
{
    public class ReleasesService : UiPathAppServiceBase, IReleasesService, IAuditedService<long>, ICountStatService
    {
        private readonly ReleasesManager _releasesManager;
        private readonly ProcessesManager _processesManager;
        private readonly JobsManager _jobsManager;
        private readonly IAuditorProvider _auditorProvider;
        /// <summary>
        /// Maps DTO expand names to entity include paths; both "ReleaseVersions" and
        /// "CurrentVersion" load the entity's Versions collection.
        /// </summary>
        private static Dictionary<string, string> s_dtoToPocoCollectionMap = new Dictionary<string, string>
        {
            { "Environment", "Environment" },
            { "Environment.Robots", "Environment.Robots" },
            { "ReleaseVersions", "Versions" },
            { "CurrentVersion", "Versions" }
        };

        public ReleasesService(ReleasesManager releasesManager, ProcessesManager processesManager, JobsManager jobsManager, IAuditorProvider auditorProvider)
        {
            _releasesManager = releasesManager;
            _processesManager = processesManager;
            _jobsManager = jobsManager;
            _auditorProvider = auditorProvider;
        }

        /// <summary>
        /// A new release starts with exactly one version, stamped with the current clock time, and
        /// gets a fresh Guid key. The parsed Environment object is cleared before saving.
        /// </summary>
        public async Task<ReleaseDto> CreateAsync(ReleaseDto dto)
        {
            var newRelease = ModelFactory.Parse(dto);
            var newVersion = new UiReleaseVersion { VersionNumber = dto.ProcessVersion, CreationTime = Abp.Timing.Clock.Now };
            newRelease.Versions = new List<UiReleaseVersion> { newVersion };
            newRelease.Key = Guid.NewGuid();
            newRelease.Environment = null;
            newRelease = await _releasesManager.CreateAsync(newRelease);
            return ModelFactory.CreateModelFor(newRelease);
        }

        public async Task UpdateAsync(ReleaseDto dto)
        {
            // Throws NotFoundException if the release's process package is no longer defined, or
            // BadRequestException if jobs are running for it, before anything is parsed.
            await ValidateReleaseIntegrity(dto.Id);
            var release = ModelFactory.Parse(dto);
            await _releasesManager.UpdateAsync(release, dto.ProcessVersion);
            _auditorProvider?.SetCurrentAuditInfo(dto.Name, dto.Id);
        }

        public async Task DeleteAsync(long id)
        {
            // Only running jobs block deletion; a missing process package does not.
            await ValidateRunningJobs(id);
            await _releasesManager.DeleteAsync(id);
        }

        /// <summary>
        /// When take &gt; 0 the total is counted after filtering but before sorting and paging, so
        /// it covers every match; otherwise it equals the number of rows returned.
        /// </summary>
        public QueryResult<ReleaseDto> FindAll(string filter, string sortExp, bool ascending, int skip, int take, string[] selectItems = null, string[] expandItems = null)
        {
            var includes = MapDtoExpandsToPocoIncludes(expandItems);
            var query = _releasesManager.FindAll(includes);
            query = ApplyFiltering(query, filter, expandItems);
            var requireCount = take > 0;
            var total = 0;
            if (requireCount)
            {
                total = query.Count();
            }
            query = ApplySorting(sortExp, query, ascending);
            query = query.ApplyPaging(skip, take);
            var result = query.ToList();
            total = requireCount ? total : result.Count;

            //append process versions
            var projectProcessVersions = selectItems != null && (selectItems.Contains(nameof(ReleaseDto.IsLatestVersion)) || selectItems.Contains(nameof(ReleaseDto.IsProcessDeleted)));
            var shouldAppendProcessVersions = expandItems != null && (expandItems.Contains("CurrentVersion") || expandItems.Contains("ReleaseVersions"));
            if (projectProcessVersions || shouldAppendProcessVersions)
            {
                _releasesManager.AppendProcessesToReleases(result.ToList());
            }

            var dtos = result
                            .Select(ModelFactory.CreateModelFor)
                            .ToList();

            return new QueryResult<ReleaseDto>(dtos, total);
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower on both sides. The environment name is
        /// searched when expandItems is null or includes "Environment"; otherwise only name,
        /// description and process key are searched.
        /// </summary>
        private IQueryable<UiRelease> ApplyFiltering(IQueryable<UiRelease> query, string filter, string[] expandItems)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return query;
            }
            filter = filter.ToLower();
            if (expandItems == null || expandItems.Contains("Environment"))
            {
                query = query.Where(rel => rel.Name.ToLower().Contains(filter) ||
                                           rel.Description.ToLower().Contains(filter) ||
                                           rel.Environment.Name.ToLower().Contains(filter) ||
                                           rel.ProcessKey.ToLower().Contains(filter));
            }
            else
            {
                query = query.Where(rel => rel.Name.ToLower().Contains(filter) ||
                                           rel.Description.ToLower().Contains(filter) ||
                                           rel.ProcessKey.ToLower().Contains(filter));
            }

            return query;
        }

        /// <summary>
        /// "processversion" is compared case-insensitively and orders releases by their newest
        /// version's creation time. Any other expression goes to SortBy, and an empty one sorts by
        /// name ascending.
        /// </summary>
        private static IQueryable<UiRelease> ApplySorting(string sortExpression, IQueryable<UiRelease> query, bool ascending)
        {
            if (!string.IsNullOrWhiteSpace(sortExpression))
            {
                //since "ProcessVersion" is a property used only for sorting in grid, and it is not a real DTO property, we instruct the service
                //on how to do sorting for this property, by using a custom way to retrieve its value
                if (sortExpression.ToLowerInvariant() == "processversion")
                {
                    query = ascending ? query.OrderBy(r => r.Versions.Max(v => v.CreationTime)) : query.OrderByDescending(r => r.Versions.Max(v => v.CreationTime));
                }
                else
                {
                    query = query.SortBy(sortExpression, ascending);
                }
            }
            else
            {
                query = query.OrderBy(p => p.Name);
            }

            return query;
        }

        /// <summary>
        /// IsProcessDeleted is true when no package exists for the process key at the current
        /// version's number, so a release can be flagged even though other versions of that package
        /// exist.
        /// </summary>
        public async Task<EntityDto<long>> GetInstanceAsync(long id)
        {
            var release = await _releasesManager.GetInstanceAsync(id, new string[] { "Versions" });
            release.IsProcessDeleted = !_processesManager.PackageExists(new UiFullProcessKey(release.ProcessKey, release.CurrentVersion.VersionNumber));
            return Mapper.Map<UiRelease, ReleaseDto>(release);
        }

        /// <summary>
        /// The release is requested with allowNoTracking: false. The new version is only added to
        /// its Versions collection; this method makes no explicit update call.
        /// </summary>
        public async Task UpdateToProcessVersion(long entityId, string processVersion)
        {
            await ValidateReleaseIntegrity(entityId);
            var release = await _releasesManager.GetAsync(entityId, new[] { "Versions" }, allowNoTracking: false);
            var newVersion = new UiReleaseVersion { ReleaseId = entityId, VersionNumber = processVersion, CreationTime = Abp.Timing.Clock.Now };
            release.Versions.Add(newVersion);
            _auditorProvider?.SetCurrentAuditInfo(release.Name, release.Id);
        }

        /// <summary>
        /// The latest version is looked up from the process key and current version. Validation and
        /// audit info run again inside UpdateToProcessVersion.
        /// </summary>
        public async Task UpdateToLatestProcessVersion(long entityId)
        {
            await ValidateReleaseIntegrity(entityId);
            var release = await _releasesManager.GetAsync(entityId, new[] { "Versions" }, allowNoTracking: false);
            var dto = _processesManager.GetLatestProcessVersion(new UiFullProcessKey
            {
                ProcessKey = release.ProcessKey,
                Version = release.CurrentVersion.VersionNumber
            });
            await UpdateToProcessVersion(entityId, dto.Version);
            _auditorProvider?.SetCurrentAuditInfo(release.Name, release.Id);
        }

        /// <summary>
        /// Chooses the newest non-deleted version created before the current one. For example, with
        /// versions created at t1 (1.0.1), t2 (1.0.2) and t3 (1.0.3, current), the target is 1.0.2.
        /// </summary>
        public async Task RollbackToLastUsedVersion(long entityId)
        {
            await ValidateReleaseIntegrity(entityId);
            var release = await _releasesManager.GetAsync(entityId, new[] { "Versions" }, allowNoTracking: false);
            var currentReleaseVersion = release.CurrentVersion;
            var targetVersion = release.Versions
                .Where(v => !v.IsDeleted && v.CreationTime < currentReleaseVersion.CreationTime)
                .OrderByDescending(v => v.CreationTime)
                .Select(v => v.VersionNumber)
                .FirstOrDefault();
            await UpdateToProcessVersion(entityId, targetVersion);
            _auditorProvider?.SetCurrentAuditInfo(release.Name, release.Id);
        }

        public async Task<long> CountAsync()
        {
            return await _releasesManager.CountAsync();
        }

        /// <summary>
        /// Releases are loaded into memory before projection, so CurrentVersion is read on loaded
        /// entities; the returned sequence is built lazily from that list.
        /// </summary>
        public IEnumerable<PublishedProcess> GetAssociatedProcesses(string robotKey)
        {
            return _releasesManager.FindAll(null)
                .Where(release => release.Environment.Robots.Any(r => r.Key == robotKey))
                .ToList()
                .Select(release => new PublishedProcess
                {
                    RobotKey = robotKey,
                    ReleaseKey = release.Key,
                    PackageId = release.ProcessKey,
                    PackageVersion = release.CurrentVersion.VersionNumber,
                    ProcessName = release.Name
                });
        }

        public string GetNamePropertyOfDto()
        {
            return ExpressionHelpers.GetPropertyName((ReleaseDto dto) => dto.Name);
        }

        /// <summary>
        /// Null stays null, meaning no extra includes. Distinct merges the two version expands into
        /// one "Versions" include, and an expand name missing from the map throws
        /// KeyNotFoundException.
        /// </summary>
        protected string[] MapDtoExpandsToPocoIncludes(string[] expandItems)
        {
            if (expandItems == null)
            {
                return null;
            }
            return expandItems
                        .Select(ei => s_dtoToPocoCollectionMap[ei])
                        .Distinct()
                        .ToArray();
        }

        private async Task<bool> AreJobsAssociated(long releaseId)
        {
            return await _jobsManager.AreJobsRunningForRelease(releaseId);
        }

        /// <summary>
        /// Checks only that a package with the release's process key is defined, whatever its
        /// version.
        /// </summary>
        private async Task<bool> ProcessExists(long releaseId)
        {
            var release = await _releasesManager.GetInstanceAsync(releaseId);
            return _processesManager.IsPackageDefined(release.ProcessKey);
        }

        /// <summary>
        /// The process check runs first, so a release missing its package reports NotFoundException
        /// even when jobs are also running.
        /// </summary>
        private async Task ValidateReleaseIntegrity(long releaseId)
        {
            await ValidateAssociatedProcess(releaseId);
            await ValidateRunningJobs(releaseId);
        }

        private async Task ValidateAssociatedProcess(long releaseId)
        {
            var hasProcess = await ProcessExists(releaseId);
            if (!hasProcess)
            {
                throw new NotFoundException(L(Messages.PackageNotAvailableAnymore));
            }
        }

        /// <summary>
        /// Used directly by delete and, through the integrity check, by every version change.
        /// </summary>
        private async Task ValidateRunningJobs(long releaseId)
        {
            var jobsAssociated = await AreJobsAssociated(releaseId);
            if (jobsAssociated)
            {
                throw new BadRequestException(L(Messages.ActiveJobsRunning));
            }
        }
    }
}

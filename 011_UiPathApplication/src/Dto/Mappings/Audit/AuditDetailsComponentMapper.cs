/*
 * Turns audit log entities, whose CustomData holds stored entity JSON, into detail payloads that
 * pair current values with any matching previous values. Map chooses a path by component and
 * action. Assets go to a separate asset mapper, and user-role links, user-unit links and deleted
 * schedules pass through as raw JSON. Everything else is grouped by entity name and run through a
 * converter from AuditDetailsMapper.Create. Role, unit and schedule groups first gather IDs and
 * resolve them to names with one query per kind. Each path overwrites CustomData on the given
 * entity objects and returns them.
 */
using System.Collections.Generic;
using System.Linq;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Net.Mail;
using Newtonsoft.Json;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Application.Dto.Roles;
using UiPath.Core;
using UiPath.Core.Enums;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.Users;
using UiPath.Core.Services;

namespace UiPath.Application.Dto.Mappings.Audit
{
    public class AuditDetailsComponentMapper : DomainServiceBase
    {
        private readonly IRepository<UiUser, long> _userRepository;
        private readonly IRepository<UiRole> _roleRepository;
        private readonly IOrganizationUnitsRepository _organizationUnitsRepository;
        private readonly IReleasesRepository _releasesRepo;
        /// <summary>
        /// Handles the Asset component on its own; Map passes it the log's entities and the
        /// previous entities as they are.
        /// </summary>
        private readonly AuditDetailsAssetMapper _auditDetailsAssetMapper;

        public AuditDetailsComponentMapper(
            IRepository<UiUser, long> userRepository,
            IRepository<UiRole> roleRepository,
            IOrganizationUnitsRepository organizationUnitsRepository,
            IReleasesRepository releasesRepo,
            AuditDetailsAssetMapper auditDetailsAssetMapper)
        {
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _organizationUnitsRepository = organizationUnitsRepository;
            _releasesRepo = releasesRepo;
            _auditDetailsAssetMapper = auditDetailsAssetMapper;
        }

        /// <summary>
        /// Returns the log's entities with CustomData rewritten in place. The paths in this class
        /// treat a null previousAuditLogsEntities as having no earlier versions.
        /// </summary>
        public IEnumerable<AuditLogEntityDto> Map(AuditLogDto auditLog, List<AuditLogEntityDto> previousAuditLogsEntities)
        {
            switch (auditLog.Component)
            {
                case AuditComponent.Asset:
                    return _auditDetailsAssetMapper.BuildLogDetails(auditLog.Entities, previousAuditLogsEntities);

                case AuditComponent.UserRole:
                case AuditComponent.UserOrganizationUnit:
                // The when guard applies only to this label. A ProcessSchedule log with any other
                // action falls to default, where it can reach GetProcessSchedules and get release
                // names and old values.
                case AuditComponent.ProcessSchedule when (auditLog.Action == AuditAction.Delete):  // When the component is a schedule
                    return BuildLogDetails(auditLog, previousAuditLogsEntities);  // Show the deleted entity

                default:
                    return BuildLogDetailsUsingDomainMappings(auditLog.Entities, previousAuditLogsEntities);
            }
        }

        /// <summary>
        /// Groups by EntityName so each converter and name lookup is made once per entity type. The
        /// result follows group order, and within a group it keeps the input order.
        /// </summary>
        private IEnumerable<AuditLogEntityDto> BuildLogDetailsUsingDomainMappings(IList<AuditLogEntityDto> auditLogs, IList<AuditLogEntityDto> previousAuditLogsEntities)
        {
            var entitiesByType = auditLogs.GroupBy(x => x.EntityName);
            // ToList runs the deferred grouping once instead of on every FirstOrDefault in the
            // loop. The value stays null when there are no previous entities, and oldEntitiesList
            // then stays null as well.
            var oldEntitiesByType = previousAuditLogsEntities?.GroupBy(x => x.EntityName).ToList();
            var result = new List<AuditLogEntityDto>();

            foreach (var group in entitiesByType)
            {
                var currentEntitiesList = group.ToList();
                var oldEntitiesList = oldEntitiesByType?.FirstOrDefault(x => x.Key == group.Key)?.ToList();
                // A null converter means no mapping exists for this name, so those entities get
                // raw JSON output. The three special cases below are only reached when a converter
                // exists.
                var converter = AuditDetailsMapper.Create(group.Key);

                if (converter == null)
                {
                    var auditLogEntity = GetAuditLogEntityWithNoMapper(currentEntitiesList, oldEntitiesList);
                    result.AddRange(auditLogEntity);
                    continue;
                }

                // Here continue leaves the switch and moves to the next group, so these three
                // types never reach GetDefaults.
                switch (group.Key)
                {
                    case nameof(UserRole):
                        var userRoleResult = GetUserRoles(currentEntitiesList);
                        result.AddRange(userRoleResult);
                        continue;
                    case nameof(UserOrganizationUnit):
                        var userOrgUnitResult = GetUserOrganizationUnits(currentEntitiesList);
                        result.AddRange(userOrgUnitResult);
                        continue;
                    case nameof(UiProcessSchedule):
                        var processScheduleResult = GetProcessSchedules(currentEntitiesList, oldEntitiesList);
                        result.AddRange(processScheduleResult);
                        continue;
                }

                var defaultResult = GetDefaults(currentEntitiesList, oldEntitiesList, converter);
                result.AddRange(defaultResult);
            }

            return result;
        }

        /// <summary>
        /// Keeps and returns every current entity in its order. Old values are matched by schedule
        /// Id, and the indexer makes the last old record with a given Id win. Example: current
        /// schedule 7 with release 3 and old schedule 7 with release 2 give one query for releases
        /// {2, 3}, and schedule 7 shows both names.
        /// </summary>
        private List<AuditLogEntityDto> GetProcessSchedules(List<AuditLogEntityDto> currentList, List<AuditLogEntityDto> oldList)
        {
            var releaseSet = new HashSet<long>();
            var currentToScheduleMap = new Dictionary<AuditLogEntityDto, ProcessScheduleDto>();
            var oldToScheduleMap = new Dictionary<long, ProcessScheduleDto>();

            foreach (var current in currentList)
            {
                var scheduleDto = current.CustomData.ToDto<UiProcessSchedule, ProcessScheduleDto>();
                currentToScheduleMap.Add(current, scheduleDto);
                // Collecting IDs into a set lets one query fetch every release name needed by both
                // current and old values.
                releaseSet.Add(scheduleDto.ReleaseId);
            }

            if (oldList != null)
            {
                foreach (var old in oldList)
                {
                    var oldScheduleDto = old.CustomData.ToDto<UiProcessSchedule, ProcessScheduleDto>();
                    oldToScheduleMap[oldScheduleDto.Id] = oldScheduleDto;
                    releaseSet.Add(oldScheduleDto.ReleaseId);
                }
            }

            var releaseNamesById = LoadReleasesNames(releaseSet);

            foreach (var schedulePair in currentToScheduleMap)
            {
                var currentScheduleDto = schedulePair.Value;
                var auditLogEntity = schedulePair.Key;

                // This lookup needs every collected ReleaseId to come back from LoadReleasesNames;
                // a missing one throws KeyNotFoundException.
                currentScheduleDto.ReleaseName = releaseNamesById[currentScheduleDto.ReleaseId];

                ProcessScheduleDto oldScheduleDto = null;
                if (oldToScheduleMap.ContainsKey(currentScheduleDto.Id))
                {
                    oldScheduleDto = oldToScheduleMap[currentScheduleDto.Id];
                    oldScheduleDto.ReleaseName = releaseNamesById[oldScheduleDto.ReleaseId];
                }

                var scheduleViewModel = new AuditDetailsViewModel<ProcessScheduleDto>
                {
                    Values = currentScheduleDto,
                    OldValues = oldScheduleDto
                };

                // CustomData is replaced on the same object held in currentList, which is why
                // currentList itself is returned.
                auditLogEntity.CustomData = scheduleViewModel.Serialize();
            }

            return currentList;
        }

        /// <summary>
        /// Runs one query filtered by the ID set and projected to Id and Name. With SoftDelete and
        /// MayHaveTenant disabled, deleted releases and other tenants' rows can still be named. The
        /// filters are restored when the using block disposes.
        /// </summary>
        private IDictionary<long, string> LoadReleasesNames(HashSet<long> releasesSet)
        {
            using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.SoftDelete,
                AbpDataFilters.MayHaveTenant)) // When this page is opened both filters are disabled but we disable them anyway, for safety and for figuring this out in the future
            {
                return _releasesRepo.GetAll()
                    .Where(x => releasesSet.Contains(x.Id)).Select(x => new { x.Id, x.Name })
                    .ToDictionary(pair => pair.Id, pair => pair.Name);
            }
        }

        /// <summary>
        /// Attaches no old values, only the current link with its user name and unit display name.
        /// </summary>
        private List<AuditLogEntityDto> GetUserOrganizationUnits(List<AuditLogEntityDto> currentList)
        {
            var userSet = new HashSet<long>();
            var ouSet = new HashSet<long>();
            var currentToUserMap = new Dictionary<AuditLogEntityDto, UserOrganizationUnitDto>();
            foreach (var current in currentList)
            {
                var userOrganizationUnitDto = current.CustomData.ToDto<UserOrganizationUnit, UserOrganizationUnitDto>();
                currentToUserMap.Add(current, userOrganizationUnitDto);
                userSet.Add(userOrganizationUnitDto.UserId);
                ouSet.Add(userOrganizationUnitDto.OrganizationUnitId);
            }

            var userNamesById = LoadUserNames(userSet);
            var ouNamesById = LoadOrganizationUnitNames(ouSet);

            foreach (var userPair in currentToUserMap)
            {
                var userOrganizationUnitDto = userPair.Value;
                var auditLogEntity = userPair.Key;

                // Both lookups throw if a user or unit ID was not returned by its query.
                userOrganizationUnitDto.UserName = userNamesById[userOrganizationUnitDto.UserId];
                userOrganizationUnitDto.OrganizationUnitName = ouNamesById[userOrganizationUnitDto.OrganizationUnitId];

                var userOrganizationUnitViewModel = new AuditDetailsViewModel<UserOrganizationUnitDto>
                {
                    Values = userOrganizationUnitDto
                };

                auditLogEntity.CustomData = userOrganizationUnitViewModel.Serialize();
            }

            return currentList;
        }

        /// <summary>
        /// Uses DisplayName as the shown name. An empty set yields an empty dictionary.
        /// </summary>
        private Dictionary<long, string> LoadOrganizationUnitNames(HashSet<long> ouSet)
        {
            using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.SoftDelete, AbpDataFilters.MayHaveTenant))
                // When this page is opened both filters are disabled but we disable them anyway,
                // for safety and for figuring this out in the future
            {
                return _organizationUnitsRepository.GetAll()
                    .Where(x => ouSet.Contains(x.Id)).Select(x => new { x.Id, x.DisplayName })
                    .ToDictionary(pair => pair.Id, pair => pair.DisplayName);
            }
        }

        /// <summary>
        /// User IDs are long and role IDs int, so their sets and lookups stay separate. Example:
        /// links (user 5, role 2) and (user 5, role 3) load user 5 once and roles {2, 3}.
        /// </summary>
        private List<AuditLogEntityDto> GetUserRoles(List<AuditLogEntityDto> currentList)
        {
            var userSet = new HashSet<long>();
            var roleSet = new HashSet<int>();
            IDictionary<AuditLogEntityDto, UserRoleDto> currentToUserMap =
                new Dictionary<AuditLogEntityDto, UserRoleDto>();
            foreach (var current in currentList)
            {
                var userRoleDto = current.CustomData.ToDto<UserRole, UserRoleDto>();
                currentToUserMap.Add(current, userRoleDto);
                userSet.Add(userRoleDto.UserId);
                roleSet.Add(userRoleDto.RoleId);
            }

            var userNamesById = LoadUserNames(userSet);
            var roleNamesById = LoadRoleNames(roleSet);

            foreach (var userPair in currentToUserMap)
            {
                var userRole = userPair.Value;
                var auditLogEntity = userPair.Key;

                userRole.UserName = userNamesById[userRole.UserId];
                // As with users, a role ID missing from the query result throws here.
                userRole.RoleName = roleNamesById[userRole.RoleId];

                var userRoleViewModel = new AuditDetailsViewModel<UserRoleDto>
                {
                    Values = userRole
                };

                auditLogEntity.CustomData = userRoleViewModel.Serialize();
            }

            return currentList;
        }

        /// <summary>
        /// Maps each user ID to its UserName column under the same lifted filters as the other
        /// loaders.
        /// </summary>
        private Dictionary<long, string> LoadUserNames(HashSet<long> userSet)
        {
            using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.SoftDelete, AbpDataFilters.MayHaveTenant))
                // When this page is opened both filters are disabled but we disable them anyway,
                // for safety and for figuring this out in the future
            {
                return _userRepository.GetAll()
                    .Where(x => userSet.Contains(x.Id)).Select(x => new {x.Id, x.UserName})
                    .ToDictionary(pair => pair.Id, pair => pair.UserName);
            }
        }

        private Dictionary<int, string> LoadRoleNames(HashSet<int> rolesSet)
        {
            using (UnitOfWorkManager.Current.DisableFilter(AbpDataFilters.SoftDelete, AbpDataFilters.MayHaveTenant))  // When this page is opened both filters are disabled but we disable them anyway, for safety and for figuring this out in the future
            {
                return _roleRepository.GetAll()
                    .Where(x => rolesSet.Contains(x.Id)).Select(x => new { x.Id, x.Name })
                    .ToDictionary(pair => pair.Id, pair => pair.Name);
            }
        }

        /// <summary>
        /// The converter gets the previous CustomData as a second argument only when an earlier
        /// version of the same entity exists. Otherwise the one-argument form builds output from
        /// current values alone.
        /// </summary>
        private List<AuditLogEntityDto> GetDefaults(List<AuditLogEntityDto> currentList, List<AuditLogEntityDto> oldList, IAuditEntityConverter mapper)
        {
            var toReturn = new List<AuditLogEntityDto>();
            foreach (var entity in currentList)
            {
                var prevEntity = GetPreviousVersion(entity, oldList);

                entity.CustomData = prevEntity != null
                    ? mapper.ToDtoString(entity.CustomData, prevEntity.CustomData)
                    : mapper.ToDtoString(entity.CustomData);

                toReturn.Add(entity);
            }
            return toReturn;
        }

        /// <summary>
        /// Rewrites every entity of the log, whatever its EntityName, and returns the same list. A
        /// deleted schedule thus shows its stored fields as they are, with the previous version
        /// beside them when one is found.
        /// </summary>
        private static IEnumerable<AuditLogEntityDto> BuildLogDetails(AuditLogDto current, IList<AuditLogEntityDto> previousEntities)
        {
            foreach (var entity in current.Entities)
            {
                var previousEntity = GetPreviousVersion(entity, previousEntities);
                entity.CustomData = BuildCustomDataSingleEntityWithNoConversion(entity, previousEntity);
            }

            return current.Entities;
        }

        /// <summary>
        /// Deserializing into a dictionary keeps every stored field with its raw value and no
        /// type-specific conversion. OldValues stays null when no previous entity exists.
        /// </summary>
        private static string BuildCustomDataSingleEntityWithNoConversion(AuditLogEntityDto auditLogEntity, AuditLogEntityDto previousEntity)
        {
            return new AuditDetailsViewModel<Dictionary<string, object>>
            {
                Values = JsonConvert.DeserializeObject<Dictionary<string, object>>(auditLogEntity.CustomData),
                OldValues = previousEntity != null ? JsonConvert.DeserializeObject<Dictionary<string, object>>(previousEntity.CustomData) : null
            }.Serialize();
        }

        private static List<AuditLogEntityDto> GetAuditLogEntityWithNoMapper(List<AuditLogEntityDto> currentList, List<AuditLogEntityDto> previousList)
        {
            var toReturn = new List<AuditLogEntityDto>();
            foreach (var entity in currentList)
            {
                var prevEntity = GetPreviousVersion(entity, previousList);

                // Only the SMTP password setting is masked, so settings are checked one by one.
                if (entity.EntityName == nameof(Setting))
                {
                    var setting = entity.CustomData.ToEntity<Setting>();
                    if (setting.Name == EmailSettingNames.Smtp.Password)
                    {
                        // The value is replaced before serialization, and no old values are
                        // attached. Neither the current nor the previous password reaches the
                        // output.
                        setting.Value = "••••••••••••";
                        // The CreationTime property name is passed to Serialize along with the
                        // masked setting.
                        entity.CustomData = new AuditDetailsViewModel<Setting> { Values = setting }.Serialize(new List<string>{nameof(Setting.CreationTime)});
                        toReturn.Add(entity);
                        continue;
                    }
                }

                // Every other entity without a converter, including other settings, keeps its raw
                // fields.
                entity.CustomData = BuildCustomDataSingleEntityWithNoConversion(entity, prevEntity);
                toReturn.Add(entity);
            }
            return toReturn;
        }

        /// <summary>
        /// Matches on both EntityName and EntityId, because IDs may repeat across entity types.
        /// Returns the first match, or null when the list is null or holds no match.
        /// </summary>
        private static AuditLogEntityDto GetPreviousVersion(AuditLogEntityDto current,
            IList<AuditLogEntityDto> previousAuditLogsEntities)
        {
            return previousAuditLogsEntities?.FirstOrDefault(x =>
                x.EntityName == current.EntityName &&
                x.EntityId == current.EntityId);
        }
    }
}

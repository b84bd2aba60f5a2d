/*
 * Converts between persisted model objects and their DTOs by delegating every conversion to the
 * static AutoMapper.Mapper, so the maps it relies on must already be configured before any method
 * runs. CreateModelFor overloads mostly go from a model object to a DTO, and Parse overloads go
 * back. Several Parse overloads accept an existing object and map onto it, which updates an
 * already-loaded entity in place instead of building a new one. A few methods add work after
 * mapping: picking the asset value that applies to a robot, masking a robot's license key,
 * stamping a reporting time or release, and filling a user's login provider names. The class keeps
 * no state of its own.
 */
using System;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Model.Audit;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Queues;
using UiPath.Application.MultiTenancy.Dto;
using UiPath.Core.Model.Users;
using UiPath.Core.Settings;
using UiPath.Core.Users.Dto;
using UiPath.Core.Extensions;
using UiPath.Application.Dto.Alerts;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Application.Dto.Permissions;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Dto.Roles;
using UiPath.Application.Dto.RobotService;
using UiPath.Application.Dto.UserLoginAttempts;
using UiPath.Core.BackgroundJobs;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Notifications;
using Abp.Organizations;
using System.Linq;

namespace UiPath.Application.Dto.Factory
{
    public static class ModelFactory
    {

        #region Assets

        public static AssetDto CreateModelFor(UiAsset asset)
        {
            return AutoMapper.Mapper.Map<UiAsset, AssetDto>(asset);
        }

        /// <summary>
        /// Builds a robot-facing asset view, or null when no value applies. It maps the asset
        /// itself first and then the chosen value into the same DTO instance, so the value's mapped
        /// fields are layered over the asset's.
        /// </summary>
        public static RobotAssetDto CreateRobotAssetModelFor(UiAsset asset, string robotKey)
        {
            UiAssetValue assetValueForRobot; 

            // For any scope other than Global, only a value bound to a robot whose Key equals
            // robotKey counts. Values with no robot are skipped, and a null AssetValues collection
            // yields null.
            if (asset.ValueScope != AssetValueScope.Global)
            {
                assetValueForRobot = asset.AssetValues?.FirstOrDefault(v => v.Robot != null && v.Robot.Key == robotKey);
            }
            else
            {
                // A global asset takes its first value. First throws on an empty collection, while
                // a null collection yields null.
                assetValueForRobot = asset.AssetValues?.First();
            }

            // A null here means the robot has no applicable value, and callers receive null
            // instead of a half-filled DTO.
            if(assetValueForRobot == null)
            {
                return null;
            }

            var robotAssetDto = AutoMapper.Mapper.Map<UiAsset, RobotAssetDto>(asset);
            // Mapping into the existing robotAssetDto keeps the asset fields set on the previous
            // line.
            robotAssetDto = AutoMapper.Mapper.Map<UiAssetValue, RobotAssetDto>(assetValueForRobot, robotAssetDto);
            return robotAssetDto; 
        }

        /// <summary>
        /// When an existing entity is given, the DTO is mapped onto it and that same object is
        /// returned. Otherwise a new entity is created.
        /// </summary>
        public static UiAsset Parse(AssetDto newAssetDto, UiAsset oldAssetPoco = null)
        {
            return oldAssetPoco != null ? AutoMapper.Mapper.Map(newAssetDto, oldAssetPoco) : AutoMapper.Mapper.Map<AssetDto, UiAsset>(newAssetDto);
        }

        #endregion


        #region Robots

        /// <summary>
        /// Masks the license key by default with the Mask extension and a factor of 0.2. Callers
        /// that need the full key must pass false.
        /// </summary>
        public static RobotDto CreateModelFor(UiRobot robot, bool maskKey = true)
        {
            var robotModel = AutoMapper.Mapper.Map<UiRobot, RobotDto>(robot);
            // The null check lets robots without a license key pass through unchanged.
            if (maskKey && robotModel.LicenseKey != null)
            {
                robotModel.LicenseKey = robotModel.LicenseKey.Mask(0.2);
            }
            return robotModel;
        }

        public static UiRobot Parse(RobotDto robotDto, UiRobot oldRobotPoco = null)
        {
            return oldRobotPoco != null ? AutoMapper.Mapper.Map(robotDto, oldRobotPoco) : AutoMapper.Mapper.Map<RobotDto, UiRobot>(robotDto);
        }

        public static EnvironmentDto CreateModelFor(UiEnvironment env)
        {
            return AutoMapper.Mapper.Map<UiEnvironment, EnvironmentDto>(env);
        }

        public static UiEnvironment Parse(EnvironmentDto environmentDto, UiEnvironment oldEnvironmentPoco = null)
        {
            return oldEnvironmentPoco != null ? AutoMapper.Mapper.Map(environmentDto, oldEnvironmentPoco) : AutoMapper.Mapper.Map<EnvironmentDto, UiEnvironment>(environmentDto);
        }

        #endregion

        #region Releases

        public static Releases.ReleaseDto CreateModelFor(UiRelease release)
        {
            return AutoMapper.Mapper.Map<UiRelease, Releases.ReleaseDto>(release);
        }

        public static UiRelease Parse(Releases.ReleaseDto dto)
        {
            return AutoMapper.Mapper.Map<Releases.ReleaseDto, UiRelease>(dto);
        }

        public static ProcessDto CreateModelFor(UiProcess process)
        {
            return AutoMapper.Mapper.Map<UiProcess, ProcessDto>(process);
        }

        public static ProcessScheduleDto CreateModelFor(UiProcessSchedule schedulePoco)
        {
            return AutoMapper.Mapper.Map<UiProcessSchedule, ProcessScheduleDto>(schedulePoco);
        }

        /// <summary>
        /// Like the other Parse overloads, this updates oldSchedulePoco in place when it is given
        /// and otherwise builds a new schedule.
        /// </summary>
        public static UiProcessSchedule Parse(ProcessScheduleDto model, UiProcessSchedule oldSchedulePoco = null)
        {
            return oldSchedulePoco != null
                ? AutoMapper.Mapper.Map<ProcessScheduleDto, UiProcessSchedule>(model, oldSchedulePoco)
                : AutoMapper.Mapper.Map<ProcessScheduleDto, UiProcessSchedule>(model);
        }
        #endregion

        #region Queues

        public static QueueDefinitionDto CreateModelFor(UiQueueDefinition uiQueueDefinition)
        {
            return AutoMapper.Mapper.Map<UiQueueDefinition, QueueDefinitionDto>(uiQueueDefinition);
        }

        /// <summary>
        /// Unlike most Parse overloads, this one always uses the two-argument map and passes the
        /// old definition straight through, even when it is null.
        /// </summary>
        public static UiQueueDefinition Parse(QueueDefinitionDto newQueueDefinitionDto,
            UiQueueDefinition oldUiQueueDefinitionPoco = null)
        {
            return AutoMapper.Mapper.Map(newQueueDefinitionDto, oldUiQueueDefinitionPoco);
        }

        public static QueueProcessingRecordDto CreateModelFor(UiQueueProcessingRecord queueProcessingRecord)
        {
            return AutoMapper.Mapper.Map<UiQueueProcessingRecord, QueueProcessingRecordDto>(queueProcessingRecord);
        }

        #endregion


        #region Sessions

        public static SessionDto CreateModelFor(UiSession session)
        {
            return AutoMapper.Mapper.Map<UiSession, SessionDto>(session);
        }

        public static UiSession Parse(SessionDto sessionDto)
        {
            return AutoMapper.Mapper.Map<SessionDto, UiSession>(sessionDto);
        }

        #endregion


        #region Health monitor - Robot heartbeats
        /// <summary>
        /// ReportingTime is set after mapping, so the caller's time replaces any value the map may
        /// have produced from the heartbeat.
        /// </summary>
        public static RobotStatus CreateModelFor(HeartbeatDto hbt,DateTime reportingTime)
        {
            var robotStat = AutoMapper.Mapper.Map<HeartbeatDto, RobotStatus>(hbt);
            robotStat.ReportingTime = reportingTime;
            return robotStat;
        }

        #endregion


        #region Jobs

        public static JobDto CreateModelFor(UiJob job)
        {
            return AutoMapper.Mapper.Map<UiJob, JobDto>(job);
        }

        public static UiJob Parse(JobDto jobDto)
        {
            return AutoMapper.Mapper.Map<JobDto, UiJob>(jobDto);
        }

        /// <summary>
        /// Takes the same heartbeat as the robot overload but maps it to a job status. It is a
        /// separate name because it has the same parameter types as CreateModelFor(HeartbeatDto,
        /// DateTime).
        /// </summary>
        public static JobStatus CreateModelForJob(HeartbeatDto hbt, DateTime reportingTime)
        {
            var jobStat = AutoMapper.Mapper.Map<HeartbeatDto, JobStatus>(hbt);
            jobStat.ReportingTime = reportingTime;
            return jobStat;
        }

        /// <summary>
        /// The release is not taken from the DTO. It is attached afterwards from the caller's
        /// argument, so the caller must look it up first.
        /// </summary>
        public static StartProcessArgs CreateModelFor(StartProcessDto startProcessData, UiRelease release)
        {
            var startProcessArgs = AutoMapper.Mapper.Map<StartProcessDto, StartProcessArgs>(startProcessData);
            startProcessArgs.Release = release;
            return startProcessArgs;
        }

        #endregion


        #region Queue items

        public static QueueItemDto CreateModelFor(UiQueueItem queueItem)
        {
            return AutoMapper.Mapper.Map<UiQueueItem, QueueItemDto>(queueItem);
        }

        /// <summary>
        /// Despite its name, this maps a DTO to a model object. The old item, which may be null, is
        /// passed directly to the mapper as the destination.
        /// </summary>
        public static UiQueueItem CreateModelFor(QueueItemDto queueItem, UiQueueItem old = null)
        {
            return AutoMapper.Mapper.Map<QueueItemDto, UiQueueItem>(queueItem, old);
        }

        public static QueueItemCommentDto CreateModelFor(UiQueueItemComment queueItemComment)
        {
            return AutoMapper.Mapper.Map<UiQueueItemComment, QueueItemCommentDto>(queueItemComment);
        }

        public static UiQueueItemComment Parse(QueueItemCommentDto queueItemComment,
            UiQueueItemComment old = null)
        {
            return AutoMapper.Mapper.Map<QueueItemCommentDto, UiQueueItemComment>(queueItemComment, old);
        }

        public static QueueItemEventDto CreateModelFor(UiQueueItemEvent queueItemEvent)
        {
            return AutoMapper.Mapper.Map<UiQueueItemEvent, QueueItemEventDto>(queueItemEvent);
        }

        public static UiQueueItemEvent Parse(QueueItemEventDto queueItemEvent,
            UiQueueItemEvent old = null)
        {
            return AutoMapper.Mapper.Map<QueueItemEventDto, UiQueueItemEvent>(queueItemEvent, old);
        }

        #endregion
        #region Auth

        public static RoleDto CreateModelFor(UiRole role)
        {
            return AutoMapper.Mapper.Map<UiRole, RoleDto>(role);
        }

        public static PermissionDto CreateModelFor(Permission permission)
        {
            return AutoMapper.Mapper.Map<Permission, PermissionDto>(permission);
        }

        /// <summary>
        /// Maps the user and then, in an AfterMap hook, fills LoginProviders with the provider name
        /// of each login.
        /// </summary>
        public static UserDto CreateModelFor(UiUser user)
        {
            return AutoMapper.Mapper.Map<UiUser, UserDto>(user, opts =>
            {
                opts.AfterMap((source, destination) =>
                {
                    // The hook receives untyped objects, so both are cast back to the types of
                    // this map.
                    var uiUser = (UiUser)source;
                    var userDto = (UserDto)destination;
                    if (uiUser == null)
                        return;

                    // A null Logins collection leaves LoginProviders null. The Select is deferred,
                    // so the list of names reads Logins again each time it is enumerated.
                    userDto.LoginProviders = uiUser.Logins?.Select(s => s.LoginProvider);
                });
            });
        }

        public static UiUser Parse(UserDto userDto, UiUser oldUserPoco = null)
        {
            return oldUserPoco != null ? AutoMapper.Mapper.Map(userDto, oldUserPoco) : AutoMapper.Mapper.Map<UserDto, UiUser>(userDto);
        }

        #endregion
        #region Administration - Tenants

        public static TenantDto CreateModelFor(UiTenant tenant)
        {
            return AutoMapper.Mapper.Map<UiTenant, TenantDto>(tenant);
        }

        #endregion

        #region Alerts

        public static AlertDto CreateModelFor(NotificationInfo notification)
        {
            return AutoMapper.Mapper.Map<NotificationInfo, AlertDto>(notification);
        }

        #endregion

        #region Logs

        public static LogDto CreateModelFor(UiLog log)
        {
            return AutoMapper.Mapper.Map<UiLog, LogDto>(log);
        }

        public static UiLog Parse(LogDto robotLogDto)
        {
            return AutoMapper.Mapper.Map<LogDto, UiLog>(robotLogDto);
        }

        #endregion

        #region UserLoginAttempts

        public static UserLoginAttemptDto CreateModelFor(UserLoginAttempt login)
        {
            return AutoMapper.Mapper.Map<UserLoginAttempt, UserLoginAttemptDto>(login);
        }

        public static UserLoginAttempt Parse(UserLoginAttemptDto login)
        {
            return AutoMapper.Mapper.Map<UserLoginAttemptDto, UserLoginAttempt>(login);
        }

        #endregion

        #region Administration - Organization Unit 

        public static OrganizationUnitDto CreateModelFor(OrganizationUnit organizationUnitPoco)
        {
            return AutoMapper.Mapper.Map<OrganizationUnit, OrganizationUnitDto>(organizationUnitPoco);
        }
        /// <summary>
        /// The DTO is always mapped onto oldOrganizationUnitPoco, which may be null, with no
        /// separate new-object branch.
        /// </summary>
        public static OrganizationUnit Parse(OrganizationUnitDto model, OrganizationUnit oldOrganizationUnitPoco = null)
        {
            return AutoMapper.Mapper.Map(model, oldOrganizationUnitPoco);
        }

        #endregion
        #region Machines

        /// <summary>
        /// Reads machine credentials out of a RobotDto. oldCredentialPoco has no default value, so
        /// callers must pass it explicitly, even as null.
        /// </summary>
        public static UiRobotCredential Parse(RobotDto robotDto, UiRobotCredential oldCredentialPoco)
        {
            return oldCredentialPoco != null ? AutoMapper.Mapper.Map(robotDto, oldCredentialPoco) : AutoMapper.Mapper.Map<RobotDto, UiRobotCredential>(robotDto);
        }
        #endregion

        #region Audit

        public static AuditLogDto CreateModelFor(UiAuditLog entity)
        {
            return AutoMapper.Mapper.Map<UiAuditLog, AuditLogDto>(entity);
        }

        public static AuditLogEntityDto CreateModelFor(UiAuditLogEntity entity)
        {
            return AutoMapper.Mapper.Map<UiAuditLogEntity, AuditLogEntityDto>(entity);
        }

        #endregion
    }
}

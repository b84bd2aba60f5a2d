/*
 * Converts domain entities to and from their DTOs in both directions, covering robots,
 * environments, releases and processes, schedules, assets, queues, jobs, sessions, users, roles,
 * permissions, alerts, audit and log records, tenants, organization units and login attempts. The
 * constructor calls RegisterMappings, which runs every group's registration method under a static
 * lock and flag, so only the first profile instance created in the process declares any maps.
 * Later instances run no group and carry no maps. The base maps between audited entities and
 * EntityDto are the ones that many later maps pull in through IncludeBase. Several maps turn JSON
 * text columns into typed objects, and back, with Newtonsoft.Json. Navigation members marked
 * ExplicitExpansion are left out of query projections unless the caller asks for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Notifications;
using Abp.Organizations;
using Abp.Timing;
using AutoMapper;
using Newtonsoft.Json;
using UiPath.Application.Dto.Alerts;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Dto.License;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Application.Dto.Permissions;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Dto.Releases;
using UiPath.Application.Dto.RobotService;
using UiPath.Application.Dto.Robots;
using UiPath.Application.Dto.Roles;
using UiPath.Application.Dto.UserLoginAttempts;
using UiPath.Application.MultiTenancy.Dto;
using UiPath.Core.BackgroundJobs;
using UiPath.Core.Enums;
using UiPath.Core.Extensions;
using UiPath.Core.Model;
using UiPath.Core.Model.Assets;
using UiPath.Core.Model.Audit;
using UiPath.Core.Model.Authorization.Roles;
using UiPath.Core.Model.License;
using UiPath.Core.Model.MultiTenancy;
using UiPath.Core.Model.Queues;
using UiPath.Core.Model.Users;
using UiPath.Core.Settings;
using UiPath.Core.Users.Dto;

namespace UiPath.Application.Dto.Mappings
{
    /// <summary>
    /// Profile whose maps are all declared from its constructor. AutoMapper reads the CreateMap
    /// calls made on the profile while it is being built.
    /// </summary>
    public class AutoMapperProfile : Profile
    {
        /// <summary>
        /// Static, so it is shared by every instance of the profile. It turns true once one
        /// instance has run all registration groups, and from then on new instances skip
        /// registration entirely.
        /// </summary>
        private static bool s_configured;
        /// <summary>
        /// Shared lock object that keeps two instances built at the same time from both running the
        /// registration groups.
        /// </summary>
        private static readonly object s_syncRoot = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        public AutoMapperProfile()
        {
            // Maps have to be declared during construction, because AutoMapper reads a profile's
            // maps when the profile is added to a configuration.
            this.RegisterMappings();
        }

        /// <summary>
        /// A basic protection against double-registration.
        /// </summary>
        public void RegisterMappings()
        {
            // Fast path without the lock: once the flag is set, return at once.
            if (s_configured)
            {
                return;
            }

            // Two threads can both see the flag as false before either of them sets it. The lock
            // lets only one of them in at a time.
            lock (s_syncRoot)
            {
                // Second check inside the lock: a thread that waited on the lock finds the flag
                // already set by the first thread and leaves without registering anything twice.
                if (s_configured)
                {
                    return;
                }

                // Declares the audited-entity and EntityDto pairs that the robot, environment,
                // session, job, asset, release and user maps name in IncludeBase.
                this.RegisterBaseMappings();

                this.RegisterEnvironmentMappings();

                this.RegisterRobotMappings();
                this.RegisterRobotLicenseMappings();

                this.RegisterReleases_ProcessMappings();

                this.RegisterProcessScheduleMappings();

                this.RegisterSettingsMappings();

                this.RegisterAssetMappings();

                this.RegisterQueuesMappings();
                this.RegisterQueueItemsMappings();

                this.RegisterQueueItemCommentsMappings();
                this.RegisterQueueItemEventsMappings();

                this.RegisterQueueProcessingRecordMappings();

                this.RegisterSessionsMappings();
                this.RegisterJobsMappings();

                this.RegisterRoleMappings();
                this.RegisterPermissionMappings();

                this.RegisterUserMappings();

                this.RegisterAuditMappings(); 
                
                this.RegisterAlertMappings();

                this.RegisterLogMappings();

                this.RegisterTenantMappings();

                this.RegisterOrganizationUnitMappings();

                this.RegisterLoginAttemptsMappings();

                // Set only after every group has returned. If any group throws, the flag stays
                // false and the next instance runs all groups again.
                s_configured = true;
            }
        }

        /// <summary>
        /// Base maps shared by most entity maps, covering audit stamps, soft-delete fields, tenant
        /// ids and key/value pairs.
        /// </summary>
        private void RegisterBaseMappings()
        {

            #region AuditEntityDto

            // Entity to DTO copies the id by name. The audit stamps have no matching DTO member.
            this.CreateMap<AuditedEntity<long>, EntityDto<long>>();

            // DTO to entity skips the four audit stamps. Mapping onto a loaded entity therefore
            // keeps its stamps, and a new entity keeps default values.
            this.CreateMap<EntityDto<long>, AuditedEntity<long>>()
                                                                .ForMember(dto => dto.LastModificationTime,
                                                                           opt => opt.Ignore())
                                                                .ForMember(dto => dto.LastModifierUserId,
                                                                           opt => opt.Ignore())
                                                                .ForMember(dto => dto.CreationTime,
                                                                           opt => opt.Ignore())
                                                                .ForMember(dto => dto.CreatorUserId,
                                                                           opt => opt.Ignore());
            #endregion

            #region EntityDto

            // Entity to DTO for fully audited entities. The DTO still receives only the id.
            this.CreateMap<FullAuditedEntity<long>, EntityDto<long>>();

            // IncludeBase brings in the four audit-stamp ignores from the AuditedEntity map. This
            // map adds the soft-delete flag, deletion time and deleter to the members the DTO
            // never sets.
            this.CreateMap<EntityDto<long>, FullAuditedEntity<long>>()
                .IncludeBase<EntityDto<long>, AuditedEntity<long>>()
                .ForMember(dto => dto.IsDeleted,
                           opt => opt.Ignore())
                .ForMember(dto => dto.DeletionTime,
                           opt => opt.Ignore())
                .ForMember(dto => dto.DeleterUserId,
                           opt => opt.Ignore());
            #endregion 

            #region EntityDtoMustHaveTenant

            // A tenant id is never taken from a DTO for entities that must have a tenant.
            this.CreateMap<EntityDto, IMustHaveTenant>()
                .ForMember(dto => dto.TenantId,
                           opt => opt.Ignore());

            #endregion 

            #region EntityDtoMayHaveTenant

            // The same rule applies to entities with an optional tenant: TenantId is always left
            // untouched.
            this.CreateMap<EntityDto, IMayHaveTenant>()
                .ForMember(dto => dto.TenantId,
                           opt => opt.Ignore());

            #endregion 

            #region CustomKeyValuePair

            // CustomKeyValuePair is built through its two-argument constructor, taking the pair's
            // Key and Value.
            this.CreateMap<KeyValuePair<string, string>, CustomKeyValuePair>()
                .ConstructUsing(kvp => new CustomKeyValuePair(kvp.Key, kvp.Value));

            #endregion
        }

        #region Robot Mappings

        /// <summary>
        /// Settings shared by the UiRobot to RobotDto and UiRobot to RobotWithLicenseDto maps. It
        /// returns the expression so callers can chain more members onto it. Password and
        /// RobotEnvironments are never filled from the entity. After member mapping, the JSON text
        /// in ExecutionSettingsData is deserialized into ExecutionSettingsValues, and a null column
        /// gives null settings.
        /// </summary>
        private IMappingExpression<TEntity, TDto> RegisterRobotDtoCommonMappings<TEntity, TDto>(
            IMappingExpression<TEntity, TDto> expression
        ) where TEntity : UiRobot where TDto : RobotDto => expression
            .IncludeBase<FullAuditedEntity<long>, EntityDto<long>>()
            .ForMember(r => r.Password, opt => opt.Ignore())
            .ForMember(r => r.RobotEnvironments, opt => opt.Ignore())
            .AfterMap((poco, dto) =>
                      dto.ExecutionSettings = poco.ExecutionSettingsData == null
                                                  ? null
                                                  : JsonConvert
                                                  .DeserializeObject<ExecutionSettingsValues>(
                                                                                              poco
                                                                                              .ExecutionSettingsData));

        /// <summary>
        /// Reverse settings for both robot DTO types. TenantId and Environments are never taken
        /// from the DTO, and IncludeBase leaves the audit and soft-delete fields untouched.
        /// ExecutionSettings is serialized to JSON text, and null settings store a null column
        /// rather than the text null.
        /// </summary>
        private IMappingExpression<TDto, TEntity> RegisterRobotEntityCommonMappings<TDto, TEntity>(
            IMappingExpression<TDto, TEntity> expression
        ) where TDto : RobotDto where TEntity : UiRobot => expression
            .ForMember(poco => poco.TenantId, opt => opt.Ignore())
            .IncludeBase<EntityDto<long>, FullAuditedEntity<long>>()
            .ForMember(r => r.Environments, opt => opt.Ignore())
            .ForMember(r => r.ExecutionSettingsData,
                       map => map.MapFrom(dto => dto.ExecutionSettings == null
                                                     ? null
                                                     : JsonConvert.SerializeObject(dto.ExecutionSettings)));

        /// <summary>
        /// Robot maps in both directions, plus the maps to credential types and to the reduced
        /// SimpleRobotDto.
        /// </summary>
        private void RegisterRobotMappings()
        {
            // UiRobot -> RobotDto
            RegisterRobotDtoCommonMappings(CreateMap<UiRobot, RobotDto>());

            // UiRobot -> RobotWithLicenseDto
            RegisterRobotDtoCommonMappings(CreateMap<UiRobot, RobotWithLicenseDto>())
                .ForMember(r => r.License, opt => {
                                        // The license comes from the entity's License navigation.
                                        // The ExplicitExpansion on the next line leaves it out of
                                        // projections unless it is requested.
                                        opt.MapFrom(r => r.License);
                                        // Without the expansion request, a projected
                                        // RobotWithLicenseDto keeps a null License.
                                        opt.ExplicitExpansion();
                });

            // RobotDto -> UiRobot
            RegisterRobotEntityCommonMappings(CreateMap<RobotDto, UiRobot>());

            // RobotWithLicenseDto -> UiRobot
            RegisterRobotEntityCommonMappings(CreateMap<RobotWithLicenseDto, UiRobot>());

            // RobotDto -> UiEncryptedCredential
            this.CreateMap<RobotDto, UiEncryptedCredential>();

            // RobotDto -> UiRobotCredential
            this.CreateMap<RobotDto, UiRobotCredential>(MemberList.None);

            // UiRobot -> SimpleRobotDto
            this.CreateMap<UiRobot, SimpleRobotDto>()
                .IncludeBase<FullAuditedEntity<long>, EntityDto<long>>()
                .ForMember(r => r.Password, opt => opt.Ignore())
                .ForMember(r => r.Environments, opt => opt.Ignore());

        }

        private void RegisterRobotLicenseMappings()
        {
            // License entity to DTO, matched member by member by name.
            CreateMap<UiRobotLicense, RobotLicenseDto>();

            // License DTO to entity, also matched by name. Unlike the robot maps, it keeps no
            // tenant or audit-stamp exclusions.
            CreateMap<RobotLicenseDto, UiRobotLicense>();
        }

        #endregion Robot Mappings

        #region Environment Mappings

        /// <summary>
        /// Environment maps. Robots is filled only on request, and Robots is never written back to
        /// the entity.
        /// </summary>
        private void RegisterEnvironmentMappings()
        {
            // UiEnvironment -> EnvironmentDto
            this.CreateMap<UiEnvironment, EnvironmentDto>()
                .IncludeBase<AuditedEntity<long>, EntityDto<long>>()

                .ForMember(dto => dto.Robots,
                           opt =>
                           {
                               // Robots comes from the entity's Robots collection. It is mapped in
                               // memory, but a projection includes it only when expanded.
                               opt.MapFrom(poco => poco.Robots);
                               // Keeps the robot list out of default projections of environments.
                               opt.ExplicitExpansion();
                           });

            // DTO to environment leaves TenantId, the audit stamps and the Robots collection as
            // they are on the destination.
            this.CreateMap<EnvironmentDto, UiEnvironment>()
                .ForMember(poco => poco.TenantId, opt => opt.Ignore())
                .IncludeBase<EntityDto<long>, AuditedEntity<long>>()
                .ForMember(dto => dto.Robots, opt => opt.Ignore());
        }

        #endregion Environment Mappings

        #region Setting Mappings

        /// <summary>
        /// Setting maps built with MemberList.None, so unmatched members are not reported when the
        /// configuration is validated.
        /// </summary>
        private void RegisterSettingsMappings()
        {
            //ISettingValue -> SettingsDto
            this.CreateMap<ISettingValue, SettingsDto>(MemberList.None)
                .ForMember(dto => dto.Id,
                           opt => opt.MapFrom(poco => poco.Name));

            // SettingsDto -> ISettingValue
            CreateMap<SettingsDto, ISettingValue>(MemberList.None);

        }
        #endregion Setting Mappings

        #region Asset Mappings

        /// <summary>
        /// Runs the three asset groups: per-robot values, asset to and from AssetDto, and the
        /// robot-facing asset DTO.
        /// </summary>
        private void RegisterAssetMappings()
        {
            RegisterAssetValuesMappings();

            RegisterAssetToFromDtoMapping();

            RegisterAssetToRobotAssetDtoMapping();
        }

        #endregion Asset Mappings

        #region Queue Mappings

        /// <summary>
        /// Queue definition maps. Queue items, comments, events and processing records are
        /// registered in their own groups.
        /// </summary>
        private void RegisterQueuesMappings()
        {
            RegisterQueueDefinitionMapping();
        }

        #endregion Queue Mappings

        #region Private Asset Mappings

        /// <summary>
        /// Per-robot asset value maps. The value handling itself is left to AssetMappingActions,
        /// which runs after member mapping in both directions.
        /// </summary>
        private void RegisterAssetValuesMappings()
        {
            //UiAssetValue -> AssetRobotValueDto
            this.CreateMap<UiAssetValue, AssetRobotValueDto>(MemberList.None)
                .ForMember(dest => dest.KeyTrail,
                           opt => opt.MapFrom(src => src.Robot.Key.Mask(0.2)))
                .AfterMap<AssetMappingActions>();

            //AssetRobotValueDto -> UiAssetValue
            this.CreateMap<AssetRobotValueDto, UiAssetValue>(MemberList.None)
                .IncludeBase<EntityDto<long>, AuditedEntity<long>>()
                .ForMember(poco => poco.Value, map => map.Ignore())
                .ForMember(poco => poco.Credential, opt =>
                {
                    // Keeps the destination's existing Credential object instead of assigning a
                    // mapped one.
                    opt.UseDestinationValue();
                })
                .AfterMap<AssetMappingActions>();
        }

        /// <summary>
        /// Asset maps. Value, KeyValueList and RobotValues are not mapped by member going out. On
        /// the way in, AssetValues keeps the destination's existing collection. AssetMappingActions
        /// runs afterwards in both directions.
        /// </summary>
        private void RegisterAssetToFromDtoMapping()
        {
            //UiAsset -> AssetDto
            this.CreateMap<UiAsset, AssetDto>()
                .IncludeBase<AuditedEntity<long>, EntityDto<long>>()
                .ForMember(dest => dest.Value, opt => opt.Ignore())
                .ForMember(dest => dest.KeyValueList, opt => opt.Ignore())
                .ForMember(dest => dest.RobotValues, opt => opt.Ignore())
                .AfterMap<AssetMappingActions>();

            //AssetDto -> UiAsset
            this.CreateMap<AssetDto, UiAsset>()
                .IncludeBase<EntityDto<long>, AuditedEntity<long>>()
                .ForMember(poco => poco.AssetValues,
                    opt => opt.UseDestinationValue())
                .AfterMap<AssetMappingActions>();
        }

        /// <summary>
        /// Robot-facing asset DTOs. From an asset value, Value is left to AssetMappingActions. From
        /// an asset, members match by name on top of the audited base map.
        /// </summary>
        private void RegisterAssetToRobotAssetDtoMapping()
        {
            //UiAssetValue -> RobotAssetDto
            this.CreateMap<UiAssetValue, RobotAssetDto>()
                .ForMember(dto => dto.Value, opt => opt.Ignore())
                .AfterMap<AssetMappingActions>();

            //UiAsset -> RobotAssetDto
            this.CreateMap<UiAsset, RobotAssetDto>()
                .IncludeBase<AuditedEntity<long>, EntityDto<long>>();
        }

        /// <summary>
        /// Queue definitions. The DTO to entity map copies only five members and ignores all
        /// others, so mapping onto a loaded definition changes only retry acceptance,
        /// unique-reference enforcement, maximum retries, name and description.
        /// </summary>
        private void RegisterQueueDefinitionMapping()
        {
            //UiQueueDefinition -> QueueDefinitionDto
            this.CreateMap<UiQueueDefinition, QueueDefinitionDto>();

            //QueueDefinitionDto -> UiQueueDefinition
            this.CreateMap<QueueDefinitionDto, UiQueueDefinition>()
                .ForMember(poco => poco.AcceptAutomaticallyRetry,
                    opt => opt.MapFrom(poco => poco.AcceptAutomaticallyRetry))
                .ForMember(poco => poco.EnforceUniqueReference,
                    opt => opt.MapFrom(poco => poco.EnforceUniqueReference))
                .ForMember(poco => poco.MaxNumberOfRetries,
                    opt => opt.MapFrom(poco => poco.MaxNumberOfRetries))
                .ForMember(poco => poco.Name,
                    opt => opt.MapFrom(poco => poco.Name))
                .ForMember(poco => poco.Description,
                    opt => opt.MapFrom(poco => poco.Description))
                .ForAllOtherMembers(e => e.Ignore());
        }
        #endregion Private Asset Mappings

        #region Mappings

        /// <summary>
        /// Processing records map by matching member names in both directions, with no exclusions.
        /// </summary>
        private void RegisterQueueProcessingRecordMappings()
        {
            //UiQueueProcessingRecord -> QueueProcessingRecordDto
            this.CreateMap<UiQueueProcessingRecord, QueueProcessingRecordDto>();

            //QueueProcessingRecordDto -> UiQueueProcessingRecord
            this.CreateMap<QueueProcessingRecordDto, UiQueueProcessingRecord>();
        }

        #endregion 

        #region Private Queue Mappings

        /// <summary>
        /// Queue item maps. On the way out, OutputData receives the raw output text, and Output is
        /// then rebuilt by deserializing that same text, so the DTO carries both. SpecificData is
        /// deserialized into SpecificContent, and a null column gives null. On the way in,
        /// SpecificContent is serialized back, where a null object becomes the JSON text null, and
        /// Reference is trimmed. Robot, ProcessingException, QueueDefinition and ReviewerUser are
        /// projected only when expanded.
        /// </summary>
        private void RegisterQueueItemsMappings()
        {
            //UiQueueItem -> QueueItemDto
            this.CreateMap<UiQueueItem, QueueItemDto>()
                .ForMember(dest => dest.OutputData,
                            map => map.MapFrom(poco => poco.Output))
                .ForMember(dest => dest.Output,
                            map => map.Ignore())
                .ForMember(dest => dest.Robot,
                            opt => opt.ExplicitExpansion())
                .ForMember(dest => dest.ProcessingException,
                            opt => opt.ExplicitExpansion())
                .ForMember(dest => dest.QueueDefinition,
                            opt =>
                            {
                                // The DTO's QueueDefinition is filled from the item's Metadata
                                // member.
                                opt.MapFrom(poco => poco.Metadata);
                                opt.ExplicitExpansion();
                            })
                .ForMember(dto => dto.ReviewerUser,
                           opt =>
                           {
                               // The reviewer is filled from the ReviewerUser navigation and is
                               // projected only when expanded.
                               opt.MapFrom(poco => poco.ReviewerUser);
                               opt.ExplicitExpansion();
                           })
                .AfterMap((poco,dto) => dto.SpecificContent = poco.SpecificData == null ? null : 
                                                              JsonConvert
                                                              .DeserializeObject<QueueItemSpecificContent>(poco.SpecificData))
                .AfterMap((poco, dto) => dto.Output = poco.Output == null ? null :
                                                      JsonConvert
                                                       .DeserializeObject<QueueItemOutput>(poco.Output));

            // Flat reporting DTO that takes the robot's name and the reviewer's user name instead
            // of nested objects.
            this.CreateMap<UiQueueItem, QueueItemReportableDto>()
                .ForMember(dest => dest.RobotName,
                           opt => opt.MapFrom(poco => poco.Robot.Name))
                .ForMember(dest => dest.ReviewerName,
                            opt => opt.MapFrom(poco => poco.ReviewerUser.UserName));

            // Reverse of the reporting map, matched by member name only.
            this.CreateMap<QueueItemReportableDto, UiQueueItem>();

            //QueueItemDto -> UiQueueItem
            this.CreateMap<QueueItemDto, UiQueueItem>()
                .ForMember(dest => dest.SpecificData,
                           opt => opt.MapFrom(queueItem => JsonConvert.SerializeObject(queueItem.SpecificContent)))
                .ForMember(dest => dest.Reference,
                           map => map.MapFrom(queueItem => queueItem.Reference.Trim()));
        }

        #endregion 

        #region Queue Comments Mappings

        /// <summary>
        /// Comment maps. The DTO shows the creator's id and user name as UserId and UserName. The
        /// reverse map matches by name only.
        /// </summary>
        private void RegisterQueueItemCommentsMappings()
        {
            //UiQueueItemComment -> QueueItemCommentDto
            this.CreateMap<UiQueueItemComment, QueueItemCommentDto>()
                .ForMember(dto => dto.UserId,
                           map => map.MapFrom(poco => poco.CreatorUserId))
                .ForMember(dto => dto.UserName,
                           map => map.MapFrom(poco => poco.CreatorUser.UserName));

            //QueueItemCommentDto -> UiQueueItemComment
            this.CreateMap<QueueItemCommentDto, UiQueueItemComment>();
        }

        #endregion

        #region Queue Events Mappings

        /// <summary>
        /// Event maps. User names drop every ".robotAccount" occurrence, so bot7.robotAccount is
        /// shown as bot7. The same applies to the reviewer's name.
        /// </summary>
        private void RegisterQueueItemEventsMappings()
        {
            //UiQueueItemEvent -> QueueItemEventDto
            this.CreateMap<UiQueueItemEvent, QueueItemEventDto>()
                .ForMember(dto => dto.UserName,
                           map => map.MapFrom(poco => poco.User.UserName.Replace(".robotAccount", string.Empty)))
                .ForMember(dto => dto.ReviewerUserName,
                           map => map.MapFrom(poco => poco.ReviewerUser.UserName.Replace(".robotAccount", string.Empty)));
            //QueueItemEventDto -> UiQueueItemEvent
            this.CreateMap<QueueItemEventDto, UiQueueItemEvent>();
        }

        #endregion

        #region  Sessions Mappings

        /// <summary>
        /// Session maps. Robot and Job are mapped from their navigations on the way out. On the way
        /// in, TenantId, RobotId and the audit fields are left unchanged.
        /// </summary>
        private void RegisterSessionsMappings()
        {
            //UiSession -> SessionDto
            this.CreateMap<UiSession, SessionDto>()
                .IncludeBase<FullAuditedEntity<long>, EntityDto<long>>()
                .ForMember(dto => dto.Robot,
                           map => map.MapFrom(poco => poco.Robot))
                .ForMember(dto => dto.Job,
                            map => map.MapFrom(poco => poco.Job));

            //SessionDto -> UiSession
            this.CreateMap<SessionDto, UiSession>()
                .ForMember(poco => poco.TenantId, opt => opt.Ignore())
                .IncludeBase<EntityDto<long>, FullAuditedEntity<long>>()
                .ForMember(s => s.RobotId, opt => opt.Ignore());

            // Heartbeat payload to RobotStatus, matched by member name.
            this.CreateMap<HeartbeatDto, RobotStatus>();
        }
        #endregion Session Mappings

        #region Jobs Mappings
        /// <summary>
        /// Job maps, start arguments and the job part of a heartbeat.
        /// </summary>
        private void RegisterJobsMappings()
        {
            // Source is the starting schedule's name when the job has one, otherwise the text of
            // JobSource.Manual.
            this.CreateMap<UiJob, JobDto>()
                .IncludeBase<FullAuditedEntity<long>, EntityDto<long>>()
                .ForMember(dto => dto.Source,
                           map => map.MapFrom(poco => poco.StartingSchedule != null
                                                          ? poco.StartingSchedule.Name
                                                          : JobSource.Manual.ToString()))
                .ForMember(dto => dto.Robot,
                           map => map.MapFrom(poco => poco.Robot))
                .ForMember(dto => dto.Release,
                            map => map.MapFrom(poco => poco.Release));


            // RobotId and ReleaseId are taken from the ids of the nested Robot and Release DTOs.
            // TenantId and the audit fields are left unchanged.
            this.CreateMap<JobDto, UiJob>()
                .ForMember(poco => poco.TenantId, opt => opt.Ignore())
                .IncludeBase<EntityDto<long>, FullAuditedEntity<long>>()
                .ForMember(s => s.RobotId, map => map.MapFrom(poco => poco.Robot.Id))
                .ForMember(s => s.ReleaseId, map => map.MapFrom(poco => poco.Release.Id));

            // Start request DTO to StartProcessArgs, matched by member name.
            this.CreateMap<StartProcessDto, StartProcessArgs>();

            // The same heartbeat DTO also maps to JobStatus, alongside the RobotStatus map in the
            // session group.
            this.CreateMap<HeartbeatDto, JobStatus>();
        }
        #endregion 

        #region Releases_Process Mappings

        /// <summary>
        /// Process and release maps, including the reduced SimpleReleaseDto.
        /// </summary>
        private void RegisterReleases_ProcessMappings()
        {
            // Published passes through Clock.Normalize. Key joins Id and Version with a colon, so
            // Id Invoices with Version 1.0.3 gives Invoices:1.0.3.
            this.CreateMap<UiProcess, ProcessDto>()
                .ForMember(dest => dest.Published,
                           map => map.MapFrom(pi => Clock.Normalize(pi.Published.DateTime)))
                .ForMember(dest => dest.Key, map => map.MapFrom(pi => pi.Id + ":" + pi.Version));

            // Release versions map by name in both directions, with member validation turned off.
            this.CreateMap<UiReleaseVersion, ReleaseVersionDto>(MemberList.None);
            this.CreateMap<ReleaseVersionDto, UiReleaseVersion>(MemberList.None);

            // The current version is computed from the loaded versions, which LINQ to Entities
            // cannot project: its members are mapped in memory, projected only when expanded. Its
            // number is the newest version's, taken as the Max of one so that a projection (a job's
            // release) carries it too: the SQLite provider has no APPLY for FirstOrDefault.
            this.CreateMap<UiRelease, ReleaseDto>(MemberList.None)
                .ForMember(dto => dto.ProcessVersion, 
                    opt => opt.MapFrom(pco => pco.Versions.Where(v => !v.IsDeleted).OrderByDescending(v => v.CreationTime)
                        .ThenByDescending(v => v.Id).Take(1).Max(v => v.VersionNumber)))
                .ForMember(dto => dto.IsLatestVersion, 
                    opt => { opt.MapFrom(pco => pco.CurrentVersion.IsLatestVersion); opt.ExplicitExpansion(); })
                .ForMember(dto => dto.Environment, 
                    opt => opt.MapFrom(pco => pco.Environment))
                .ForMember(dto => dto.ReleaseVersions, 
                    opt => opt.MapFrom(pco => pco.Versions))
                .ForMember(dto => dto.CurrentVersion, 
                    opt => { opt.MapFrom(pco => pco.CurrentVersion); opt.ExplicitExpansion(); })
                ;

            // DTO to release builds a new UiEnvironment holding only EnvironmentId as the
            // release's Environment. Versions is always set to a new empty list, so versions in
            // the DTO never reach the entity.
            this.CreateMap<ReleaseDto, UiRelease>(MemberList.None)
                .ForMember(poco => poco.Environment,
                            opt => opt.MapFrom(dto => new UiEnvironment { Id = dto.EnvironmentId }))
                .ForMember(poco => poco.Versions,
                            opt =>
                            opt.MapFrom(
                                dto => new List<UiReleaseVersion>()));

            // Reduced release DTO. IncludeBase copies the id, and the environment, version,
            // latest-flag and process-deleted members are left unset.
            this.CreateMap<UiRelease, SimpleReleaseDto>(MemberList.None)
                .IncludeBase<FullAuditedEntity<long>, EntityDto<long>>()
                .ForMember(dto => dto.IsLatestVersion,
                            option => option.Ignore())
                .ForMember(dto => dto.EnvironmentName,
                            opt => opt.Ignore())
                .ForMember(dto => dto.Environment,
                            opt => opt.Ignore())
                .ForMember(dto => dto.CurrentVersion,
                            opt => opt.Ignore())
                .ForMember(dto => dto.ReleaseVersions,
                            opt => opt.Ignore())
                .ForMember(dto => dto.IsProcessDeleted,
                            opt => opt.Ignore());

            // Reduced DTO to release leaves Versions, CurrentVersion, Environment and
            // IsProcessDeleted as they are on the destination.
            this.CreateMap<SimpleReleaseDto, UiRelease>(MemberList.None)
                .ForMember(dto => dto.Versions,
                            opt => opt.Ignore())
                .ForMember(dto => dto.CurrentVersion,
                            opt => opt.Ignore())
                .ForMember(dto => dto.Environment,
                            opt => opt.Ignore())
                .ForMember(dto => dto.IsProcessDeleted,
                            opt => opt.Ignore());
        }

        #endregion Releases_Process Mappings

        #region ProcessSchedule Mappings

        /// <summary>
        /// Schedule maps, with the executor-robot list kept in step by robot id.
        /// </summary>
        private void RegisterProcessScheduleMappings()
        {
            // Executor robot maps, with member validation turned off. The AfterMap of the schedule
            // map uses the reverse map.
            this.CreateMap<UiRobot, RobotExecutorDto>(MemberList.None);
            this.CreateMap<RobotExecutorDto, UiRobot>(MemberList.None);

            // Environment name, environment id and package name are read through the schedule's
            // Release and its Environment.
            this.CreateMap<UiProcessSchedule, ProcessScheduleDto>(MemberList.None)
                .ForMember(dest => dest.EnvironmentName,
                            opt => opt.MapFrom(src => src.Release.Environment.Name))
                .ForMember(dest => dest.EnvironmentId,
                            opt => opt.MapFrom(src => src.Release.Environment.Id))
                .ForMember(dest => dest.PackageName,
                            opt => opt.MapFrom(src => src.Release.ProcessKey));

            // DTO to schedule copies ReleaseId but skips ExecutorRobots and Enabled, so Enabled
            // keeps the destination's value. The AfterMap then makes the entity's executor list
            // match the DTO's by id. For example, if the entity holds robots 1 and 2 and the DTO
            // lists 2 and 3, robot 1 is removed, robot 2 stays as is, and a robot mapped from DTO
            // entry 3 is added.
            this.CreateMap<ProcessScheduleDto, UiProcessSchedule>(MemberList.None)
                .ForMember(poco => poco.ReleaseId,
                            opt => opt.MapFrom(dto => dto.ReleaseId))
                .ForMember(poco => poco.ExecutorRobots,
                            opt => opt.Ignore())
                .ForMember(poco => poco.Enabled, 
                            opt => opt.Ignore())
                .AfterMap((dto, poco) =>
                          {
                              // A missing list on either side becomes empty. Note that the DTO's
                              // list is assigned on the source object passed in, so the caller's
                              // DTO is changed too.
                              if (poco.ExecutorRobots == null) poco.ExecutorRobots = new List<UiRobot>();

                              if (dto.ExecutorRobots == null) dto.ExecutorRobots = new List<RobotExecutorDto>();

                              // Drops entity robots whose id is absent from the DTO. ToList takes
                              // a snapshot first, because removing from the list while enumerating
                              // it would throw.
                              poco.ExecutorRobots
                                  .Where(er => !dto.ExecutorRobots.Any(der => der.Id == er.Id))
                                  .ToList()
                                  .ForEach(er => poco.ExecutorRobots.Remove(er));

                              // Adds a robot for each DTO entry whose id is not already in the
                              // entity's list. Robots that are already present are left as they
                              // are.
                              foreach (RobotExecutorDto dtoExecutorRobot in dto.ExecutorRobots)
                              {
                                  if (
                                      !poco.ExecutorRobots.Any(
                                                               per => per.Id == dtoExecutorRobot.Id))
                                  {
                                      // Goes through the static Mapper, so the RobotExecutorDto to
                                      // UiRobot map must be part of the configuration that Mapper
                                      // was set up with.
                                      UiRobot executorRobot = Mapper.Map<RobotExecutorDto, UiRobot>(dtoExecutorRobot);
                                      poco.ExecutorRobots.Add(executorRobot);
                                  }
                              }
                          });
        }

        #endregion ProcessSchedule Mappings

        #region Private Role Mappings

        /// <summary>
        /// Role maps, matched by name in both directions with member validation turned off.
        /// </summary>
        private void RegisterRoleMappings()
        {
            //UiRole -> RoleDto
            this.CreateMap<UiRole, RoleDto>(MemberList.None);

            //RoleDto -> UiRole
            this.CreateMap<RoleDto, UiRole>(MemberList.None);
        }

        #endregion

        #region Permissions Mappings

        /// <summary>
        /// Permission settings map both ways. Permission maps only to PermissionDto.
        /// </summary>
        public void RegisterPermissionMappings()
        {
            //RolePermissionSetting -> PermissionDto
            this.CreateMap<RolePermissionSetting, PermissionDto>(MemberList.None);

            //PermissionDto -> RolePermissionSetting
            this.CreateMap<PermissionDto, RolePermissionSetting>(MemberList.None);

            // One-way map from Permission. Nothing maps a DTO back to a Permission.
            CreateMap<Permission, PermissionDto>(MemberList.None);
        }

        #endregion Permissions Mappings

        #region Users Mappings

        /// <summary>
        /// User maps. FullName is Name and Surname joined by a space and trimmed, so Ann with an
        /// empty surname gives Ann. Robot account names lose their ".robotAccount" suffix. Password
        /// and LoginProviders are never filled, and the DTO's UserRoles comes from Roles.
        /// </summary>
        public void RegisterUserMappings()
        {
            this.CreateMap<UiUser, UserDto>(MemberList.None)
                .ForMember(dest => dest.Password, 
                    opt => opt.Ignore())
                .ForMember(dest => dest.LoginProviders, 
                    opt => opt.Ignore())
                .ForMember(dest => dest.FullName, 
                    opt => opt.MapFrom(u => (u.Name + " " + u.Surname).Trim()))
                .ForMember(dest => dest.UserName, 
                    opt => opt.MapFrom(u => u.UserName.Replace(".robotAccount", string.Empty)))
                .ForMember(dest => dest.UserRoles, 
                    opt => opt.MapFrom(poco => poco.Roles));

            // Reduced user DTO with the same name handling, plus the id from the fully audited
            // base map.
            this.CreateMap<UiUser, SimpleUserDto>()
                .IncludeBase<FullAuditedEntity<long>, EntityDto<long>>()
                .ForMember(dest => dest.Password, 
                    opt => opt.Ignore())
                .ForMember(dest => dest.LoginProviders, 
                    opt => opt.Ignore())
                .ForMember(dest => dest.FullName, 
                    opt => opt.MapFrom(u => (u.Name + " " + u.Surname).Trim()))
                .ForMember(dest => dest.UserName,
                           opt => opt.MapFrom(u => u.UserName.Replace(".robotAccount", string.Empty)));

            // DTO to user skips FullName and Roles. UserName is copied as given, so a name whose
            // suffix was stripped on the way out is not restored.
            this.CreateMap<UserDto, UiUser>(MemberList.None)
                .ForMember(dest => dest.FullName, 
                    opt => opt.Ignore())
                .ForMember(dest => dest.Roles, 
                    opt => opt.Ignore());
            
            // User-role links, matched by name in both directions.
            this.CreateMap<UserRole, UserRoleDto>(MemberList.None);

            this.CreateMap<UserRoleDto, UserRole>(MemberList.None);
        }

        #endregion 

        #region Alerts Mappings

        /// <summary>
        /// Alert maps built from tenant notifications.
        /// </summary>
        public void RegisterAlertMappings()
        {
            // Component is chosen by comparing EntityTypeName with the full type names of UiRobot,
            // UiQueueItem, UiProcessSchedule and UiJob, in that order. Any other name, null
            // included, gives NotificationComponent.System.
            this.CreateMap<TenantNotificationInfo, AlertDto>(MemberList.None)
                .ForMember(dst => dst.Component,
                            opt => opt.MapFrom(src => src.EntityTypeName == typeof(UiRobot).FullName
                                                      ? NotificationComponent.Robot
                                                      : src.EntityTypeName == typeof(UiQueueItem).FullName
                                                            ? NotificationComponent.QueueItem
                                                            : src.EntityTypeName == typeof(UiProcessSchedule).FullName
                                                                ? NotificationComponent.ProcessSchedule
                                                                : src.EntityTypeName == typeof(UiJob).FullName
                                                                    ? NotificationComponent.Jobs
                                                                    : NotificationComponent.System));
            // Alert DTO back to notification, matched by name. Component has no reverse rule.
            this.CreateMap<AlertDto, TenantNotificationInfo>(MemberList.None);
        }

        #endregion Alert Mappings

        #region Log Mappings

        /// <summary>
        /// Audit maps. The user's name, type and id are read from the log's User navigation.
        /// </summary>
        public void RegisterAuditMappings()
        {
            // Flattens the acting user into the DTO's UserName, UserType and UserId.
            this.CreateMap<UiAuditLog, AuditLogDto>(MemberList.None)
                .ForMember(dest => dest.UserName,
                            opt => opt.MapFrom(src => src.User.UserName))
                .ForMember(dest => dest.UserType,
                            opt => opt.MapFrom(src => src.User.Type))
                .ForMember(dest => dest.UserId,
                            opt => opt.MapFrom(src => src.User.Id));

            // Audit DTO back to entity, matched by name. The flattened user fields have no reverse
            // rule.
            this.CreateMap<AuditLogDto, UiAuditLog>(MemberList.None);

            //UiAuditLogEntity -> AuditLogEntityDto
            this.CreateMap<UiAuditLogEntity, AuditLogEntityDto>(MemberList.None);
        }

        /// <summary>
        /// Log entries map by name in both directions.
        /// </summary>
        public void RegisterLogMappings()
        {
            //UiLog <-> LogDto
            this.CreateMap<UiLog, LogDto>(MemberList.None);
            this.CreateMap<LogDto, UiLog>(MemberList.None);
        }

        #endregion Log Mappings

        #region Login Attempts Mappings

        /// <summary>
        /// Login attempts map by name in both directions, with member validation turned off.
        /// </summary>
        public void RegisterLoginAttemptsMappings()
        {
            this.CreateMap<UserLoginAttempt, UserLoginAttemptDto>(MemberList.None);
            this.CreateMap<UserLoginAttemptDto, UserLoginAttempt>(MemberList.None);
        }

        #endregion

        #region Tenant Mappings
        /// <summary>
        /// Tenant maps. From a DTO, only TenancyName is set, taken from Name, and every other
        /// member of UiTenant or ExtendedUiTenant is ignored. Entity to DTO matches members by
        /// name.
        /// </summary>
        public void RegisterTenantMappings()
        {
            this.CreateMap<TenantDto, UiTenant>(MemberList.None)
                .ForMember(dest => dest.TenancyName, 
                    opt => opt.MapFrom(source => source.Name))
                .ForAllOtherMembers(e => e.Ignore());

            // Tenant entity to DTO, matched by name with member validation left on.
            this.CreateMap<UiTenant, TenantDto>();

            // Same one-member rule for the extended tenant type: only TenancyName is taken from
            // the DTO's Name.
            this.CreateMap<TenantDto, ExtendedUiTenant>(MemberList.None)
                .ForMember(dest => dest.TenancyName, 
                    opt => opt.MapFrom(source => source.Name))
                .ForAllOtherMembers(e => e.Ignore());

            // Extended tenant entity to DTO, matched by name.
            this.CreateMap<ExtendedUiTenant, TenantDto>();
        }
        #endregion Tenant Mappings

        #region OrganizationUnit Mappings

        /// <summary>
        /// Organization units and user-to-unit links, matched by name in both directions with
        /// member validation turned off.
        /// </summary>
        public void RegisterOrganizationUnitMappings()
        {
            //OrganizationUnit -> OrganizationUnitDto
            this.CreateMap<OrganizationUnit, OrganizationUnitDto>(MemberList.None);

            //OrganizationUnitDto -> OrganizationUnit
            this.CreateMap<OrganizationUnitDto, OrganizationUnit>(MemberList.None);

            //UserOrganizationUnit -> UserOrganizationUnitDto
            this.CreateMap<UserOrganizationUnit, UserOrganizationUnitDto>(MemberList.None);

            //UserOrganizationUnitDto -> UserOrganizationUnit
            this.CreateMap<UserOrganizationUnitDto, UserOrganizationUnit>(MemberList.None);
        }

        #endregion OrganizationUnit Mappings
    }
}

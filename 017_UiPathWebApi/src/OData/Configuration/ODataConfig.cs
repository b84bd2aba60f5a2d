/*
 * Builds the OData Entity Data Model for the Web API. ConfigureModelBuilder runs a fixed sequence
 * of Setup methods. Each one registers entity sets on the one shared ODataConventionModelBuilder
 * and attaches functions and actions to their entity types. The model namespace is set last.
 * ConfigurationReader.IsOrganizationUnitEnabled is read in two places, so the OrganizationUnits
 * set and the user operations that take unit ids appear together or not at all. Most queue
 * operations get their own namespace rather than the builder-wide one.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using Microsoft.AspNet.OData.Builder;
using Abp.Application.Services.Dto;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Alerts;
using UiPath.Application.Dto.Assets;
using UiPath.Application.Dto.License;
using UiPath.Application.Dto.OrganizationUnits;
using UiPath.Application.Dto.Permissions;
using UiPath.Application.Dto.Queues;
using UiPath.Application.Dto.Releases;
using UiPath.Application.Dto.Roles;
using UiPath.Application.Dto.UserLoginAttempts;
using UiPath.Application.MultiTenancy.Dto;
using UiPath.Core;
using UiPath.Core.Enums;
using UiPath.Core.Model.Queues;
using UiPath.Core.Settings;
using UiPath.Core.Users.Dto;

namespace UiPath.WebApi.OData.Configuration
{
    /// <summary>
    /// Handles the configuration of the oData mappings for an Entity Data Model (EDM)
    /// </summary>
    public static class ODataConfig
    {
        /// <summary>
        /// Builder-wide namespace, assigned only after every Setup method has registered its sets
        /// and operations.
        /// </summary>
        private const string ODATA_NAMESPACE = "UiPath.Server.Configuration.OData";
        /// <summary>
        /// Namespace assigned one by one to most operations in SetupQueues. GetReviewers,
        /// GetQueueItemCommentsHistory and GetQueueItemEventsHistory are not given it.
        /// </summary>
        private const string ODATA_QUEUES_NAMESPACE = "UiPathODataSvc";

        /// <summary>
        /// Entry point that hands the builder to ConfigureModelBuilder, where the whole model is
        /// built.
        /// </summary>
        public static void Initialize(HttpConfiguration config, ODataConventionModelBuilder builder)
        {
            ConfigureModelBuilder(builder);
        }

        [CLSCompliant(false)]
        public static void ConfigureModelBuilder(ODataConventionModelBuilder builder)
        {
            // Calling EntitySet again with a name already registered for the same type returns the
            // existing set rather than a second one. That is why later methods can bind operations
            // to sets such as Robots or Users by name.
            SetupSettings(builder);
            SetupRobots(builder);
            SetupSessions(builder);
            SetupEnvironments(builder);
            SetupReleases(builder);
            SetupProcessesSchedule(builder);
            SetupAssets(builder);
            SetupProcesses(builder);
            SetupRobotLogs(builder);
            SetupQueues(builder);
            SetupJobs(builder);
            SetupRoles(builder);
            SetupPermissions(builder);
            SetupUsers(builder);
            SetupUserLoginAttempts(builder);
            SetupAuditLogs(builder);
            SetupAlerts(builder);
            SetupTenants(builder);

            // When the flag is false, OrganizationUnits is left out of the model. SetupUsers reads
            // the same flag, so the unit-related user parameters and actions are dropped with it.
            if (ConfigurationReader.IsOrganizationUnitEnabled)
            {
                SetupOrganizationUnits(builder);
            }

            // Set after all Setup calls so it applies to the finished model. Queue operations that
            // carry ODATA_QUEUES_NAMESPACE keep their own namespace.
            builder.Namespace = ODATA_NAMESPACE;
        }

        [CLSCompliant(false)]
        private static void SetupSettings(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<SettingsDto>("Settings");

            // Each settings operation here is bound through Collection, so it is invoked on the
            // Settings set as a whole, not on one settings entity. As OData functions, the getters
            // are read-only GET calls.
            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetServicesSettings")
                .Returns<Dictionary<string, string>>();

            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetInternalSettings")
                .Returns<Dictionary<string, string>>();

            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetWebSettings")
                .Returns<Dictionary<string, string>>();

            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetAuthenticationSettings")
                .Returns<Dictionary<string, string>>();

            // Parameter is chained onto the function that Returns hands back, so scope becomes
            // this function's single int argument. No other settings getter takes one.
            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetExecutionSettingsConfiguration")
                .Returns<ExecutionSettingsConfiguration>()
                .Parameter<int>("scope");

            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetConnectionString")
                .Returns<string>();

            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetLicense")
                .Returns<LicenseDto>();

            // Adds LicenseFields to the model as a complex type, a structured value with no key of
            // its own.
            builder.AddComplexType(typeof(LicenseFields));

            // An action rather than a function, so under OData it is called with POST and may
            // change state. No parameters or return type are declared for it here.
            builder.EntityType<SettingsDto>()
                .Collection
                .Action("UploadLicense");

            builder.EntityType<SettingsDto>()
                .Collection
                .Function("GetTimezones")
                .Returns<ListResultDto<NameValueDto>>();

            // Takes the whole list of settings to update as one collection parameter named
            // settings, so a single call updates many entries.
            builder.EntityType<SettingsDto>()
                .Collection
                .Action("UpdateBulk")
                .CollectionParameter<SettingsDto>("settings");
        }

        [CLSCompliant(false)]
        private static void SetupAssets(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<AssetDto>("Assets");

            // Registered as a complex type so GetRobotAsset can return it as a keyless structured
            // value rather than an entity.
            builder.ComplexType<RobotAssetDto>();

            // The function configuration is kept in a variable so that both string parameters,
            // robotId and assetName, are added to the same function.
            var getRobotAssetFunction = builder.EntityType<AssetDto>()
                .Collection
                .Function("GetRobotAsset")
                .Returns<RobotAssetDto>();
            getRobotAssetFunction.Parameter<string>("robotId");
            getRobotAssetFunction.Parameter<string>("assetName");
        }

        [CLSCompliant(false)]
        private static void SetupEnvironments(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<EnvironmentDto>("Environments");

            // Collection-bound, so the environment is passed as an explicit long parameter named
            // key, not addressed in the URL. Results are tied to the Robots set registered by
            // SetupRobots.
            builder.EntityType<EnvironmentDto>()
                .Collection
                .Function("GetRobotsForEnvironment")
                .ReturnsCollectionFromEntitySet<RobotDto>("Robots")
                .Parameter<long>("key");

            // Same key parameter as the previous function, but it returns only a list of robot ids
            // rather than full robot entities.
            builder.EntityType<EnvironmentDto>()
                .Collection
                .Function("GetRobotIdsForEnvironment")
                .Returns<List<long>>()
                .Parameter<long>("key");

            // Without Collection, this action and RemoveRobot are bound to one environment
            // addressed by its key. The robot is passed as a string robotId.
            builder.EntityType<EnvironmentDto>()
                .Action("AddRobot")
                .Parameter<string>("robotId");

            builder.EntityType<EnvironmentDto>()
                .Action("RemoveRobot")
                .Parameter<string>("robotId");

            // Bound to a single environment. Two long collections let one call add some robots and
            // remove others.
            var setRobotsAction = builder.EntityType<EnvironmentDto>()
                .Action("SetRobots");
            setRobotsAction.CollectionParameter<long>("addedRobotIds");
            setRobotsAction.CollectionParameter<long>("removedRobotIds");
        }

        [CLSCompliant(false)]
        private static void SetupRobots(ODataConventionModelBuilder builder)
        {
            // The set configuration is kept so later operations can be attached through its
            // EntityType, which is the same RobotDto type configuration that builder.EntityType
            // returns.
            var robotsConfiguration = builder.EntitySet<RobotDto>("Robots");

            // Collection-bound action keyed by a string robotKey that reports success as a bool.
            // ReleaseLicense takes the same parameter but declares no return.
            builder.EntityType<RobotDto>()
                .Collection
                .Action("AcquireLicense")
                .Returns<bool>()
                .Parameter<string>("robotKey");

            builder.EntityType<RobotDto>()
                .Collection
                .Action("ReleaseLicense")
                .Parameter<string>("robotKey");

            // Reached through robotsConfiguration rather than builder.EntityType, but both point
            // to the same RobotDto type, so the function binds the same way.
            robotsConfiguration.EntityType
                .Collection
                .Function("GetMachineNameToLicenseKeyMappings")
                .Returns<Dictionary<string, string>>();

            // Declares RobotId as the key of RobotLicenseDto explicitly instead of leaving key
            // discovery to convention.
            builder.EntitySet<RobotLicenseDto>("RobotLicenses")
                .EntityType
                .HasKey(entity => entity.RobotId);
        }

        [CLSCompliant(false)]
        private static void SetupTenants(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<TenantDto>("Tenants");

            // One call takes a list of int tenant ids and a single active flag that applies to
            // every listed tenant.
            var setActiveAction = builder.EntityType<TenantDto>()
                .Collection
                .Action("SetActive");
            setActiveAction.CollectionParameter<int>("tenantIds");
            setActiveAction.Parameter<bool>("active");
        }

        [CLSCompliant(false)]
        private static void SetupSessions(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<SessionDto>("Sessions");
        }

        [CLSCompliant(false)]
        private static void SetupReleases(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<ReleaseDto>("Releases");

            // The three release actions have no Collection, so each is bound to one release. Each
            // one declares a long return value.
            builder.EntityType<ReleaseDto>()
                .Action("UpdateToSpecificPackageVersion")
                .Returns<long>()
                .Parameter<string>("packageVersion");

            builder.EntityType<ReleaseDto>()
                .Action("UpdateToLatestPackageVersion")
                .Returns<long>();

            builder.EntityType<ReleaseDto>()
                .Action("RollbackToPreviousReleaseVersion")
                .Returns<long>();
        }

        [CLSCompliant(false)]
        private static void SetupProcessesSchedule(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<ProcessScheduleDto>("ProcessSchedules");

            // Collection-bound bulk toggle. The single enabled flag applies to every id in
            // scheduleIds, and the result is declared as a bool.
            var setEnabledAction = builder.EntityType<ProcessScheduleDto>()
                .Collection
                .Action("SetEnabled")
                .Returns<bool>();
            setEnabledAction.CollectionParameter<long>("scheduleIds");
            setEnabledAction.Parameter<bool>("enabled");

            builder.EntityType<ProcessScheduleDto>()
                .Collection
                .Function("GetRobotIdsForSchedule")
                .Returns<List<long>>()
                .Parameter<long>("key");
        }

        [CLSCompliant(false)]
        private static void SetupProcesses(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<ProcessDto>("Processes");

            // Returns entries from the same Processes set this method registers. The process is
            // chosen by a string processId, not by the long keys used elsewhere.
            builder.EntityType<ProcessDto>()
                .Collection
                .Function("GetProcessVersions")
                .ReturnsCollectionFromEntitySet<ProcessDto>("Processes")
                .Parameter<string>("processId");

            // Action on the Processes collection that declares no parameters or return type here.
            builder.EntityType<ProcessDto>()
                .Collection
                .Action("UploadPackage");
        }

        [CLSCompliant(false)]
        private static void SetupRobotLogs(ODataConventionModelBuilder builder)
        {
            // Registers RobotLogs and binds a collection-wide Reports function to it in one chain.
            // It declares a byte array return for raw report content.
            builder.EntitySet<LogDto>("RobotLogs")
                .EntityType
                .Collection
                .Function("Reports")
                .Returns<byte[]>();
        }

        [CLSCompliant(false)]
        private static void SetupUserLoginAttempts(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<UserLoginAttemptDto>("UserLoginAttempts");
        }

        [CLSCompliant(false)]
        private static void SetupQueues(ODataConventionModelBuilder builder)
        {
            // Unlike the Reports functions on RobotLogs and AuditLogs, this one has no Collection
            // and is bound to a single queue definition. The Namespace assignment applies to the
            // function that Returns gives back.
            builder.EntitySet<QueueDefinitionDto>("QueueDefinitions")
                .EntityType
                .Function("Reports")
                .Returns<byte[]>()
                .Namespace = ODATA_QUEUES_NAMESPACE;

            // Queues and QueueItems are two separate sets of the same QueueItemDto type. The
            // transaction actions below return items from the Queues set.
            builder.EntitySet<QueueItemDto>("Queues");
            builder.ComplexType<QueueItemSpecificContent>();

            builder.EntitySet<QueueItemDto>("QueueItems");
            builder.EntitySet<QueueItemReportableDto>("QueueItemsReportable");

            // Bound to one queue item, and its results are drawn from the Queues set.
            builder.EntityType<QueueItemDto>()
               .Function("GetItemProcessingHistory")
               .ReturnsCollectionFromEntitySet<QueueItemDto>("Queues")
               .Namespace = ODATA_QUEUES_NAMESPACE;

            // Takes a status string and a collection of LongVersionedEntity items, and reports
            // per-item outcome through BulkOperationResponseDto of long. DeleteBulk,
            // SetItemReviewer and UnsetItemReviewer use the same items parameter and return type.
            var setItemReviewStatusAction = builder.EntityType<QueueItemDto>()
                .Collection
               .Action("SetItemReviewStatus")
               .Returns<BulkOperationResponseDto<long>>();
            setItemReviewStatusAction.Parameter<string>("status");
            setItemReviewStatusAction.CollectionParameter<LongVersionedEntity>("queueItems");
            setItemReviewStatusAction.Namespace = ODATA_QUEUES_NAMESPACE;

            var deleteBulkAction = builder.EntityType<QueueItemDto>()
                .Collection
               .Action("DeleteBulk")
               .Returns<BulkOperationResponseDto<long>>();
            deleteBulkAction.CollectionParameter<LongVersionedEntity>("queueItems");
            deleteBulkAction.Namespace = ODATA_QUEUES_NAMESPACE;

            // Registers QueueProcessingRecords. The second EntitySet call with that name below
            // returns this same set.
            var lastDaysProcessingRecordsFunction = builder.EntitySet<QueueProcessingRecordDto>("QueueProcessingRecords")
                .EntityType
                .Collection
               .Function("RetrieveLastDaysProcessingRecords")
               .ReturnsCollectionFromEntitySet<QueueProcessingRecordDto>("QueueProcessingRecords");
            // daysNo is an int count of days and queueDefinitionId is a long id. Both are added to
            // the function held in the variable.
            lastDaysProcessingRecordsFunction.Parameter<int>("daysNo");
            lastDaysProcessingRecordsFunction.Parameter<long>("queueDefinitionId");
            lastDaysProcessingRecordsFunction.Namespace = ODATA_QUEUES_NAMESPACE;

            // Registered as a complex type before the next function declares a collection of it as
            // its return type.
            builder.ComplexType<QueueProcessingStatus>();
            builder.EntitySet<QueueProcessingRecordDto>("QueueProcessingRecords")
                .EntityType
                .Collection
               .Function("RetrieveQueuesProcessingStatus")
               .ReturnsCollection<QueueProcessingStatus>()
               .Namespace = ODATA_QUEUES_NAMESPACE;

            // The repeated EntitySet call for Queues returns the existing set. StartTransaction is
            // collection-bound, takes one TransactionDataDto and returns a single item from
            // Queues.
            var startTransactionAction = builder.EntitySet<QueueItemDto>("Queues")
                .EntityType
                .Collection
                .Action("StartTransaction")
               .ReturnsFromEntitySet<QueueItemDto>("Queues");
            startTransactionAction.Parameter<TransactionDataDto>("transactionData");
            startTransactionAction.Namespace = ODATA_QUEUES_NAMESPACE;

            // Collection-bound action taking one QueueItemDataDto named itemData. Its return set
            // is named queueItem, not Queues.
            var addQueueItemAction = builder.EntitySet<QueueItemDto>("Queues")
                .EntityType
                .Collection
                .Action("AddQueueItem")
               .ReturnsFromEntitySet<QueueItemDto>("queueItem");
            addQueueItemAction.Parameter<QueueItemDataDto>("itemData");
            addQueueItemAction.Namespace = ODATA_QUEUES_NAMESPACE;

            // SetTransactionResult and SetTransactionProgress have no Collection, so each acts on
            // one queue item addressed by its key. Neither declares a return.
            var setTransactionResultAction = builder.EntityType<QueueItemDto>()
               .Action("SetTransactionResult");
            setTransactionResultAction.Parameter<TransactionResultDto>("transactionResult");
            setTransactionResultAction.Namespace = ODATA_QUEUES_NAMESPACE;

            var setTransactionProgressAction = builder.EntityType<QueueItemDto>()
               .Action("SetTransactionProgress");
            setTransactionProgressAction.Parameter<string>("progress");
            setTransactionProgressAction.Namespace = ODATA_QUEUES_NAMESPACE;

            var setItemReviewerAction = builder.EntityType<QueueItemDto>()
                .Collection
               .Action("SetItemReviewer")
               .Returns<BulkOperationResponseDto<long>>();
            // Sets one reviewer, identified by a long userId, on every item in the collection.
            // UnsetItemReviewer takes the items alone.
            setItemReviewerAction.Parameter<long>("userId");
            setItemReviewerAction.CollectionParameter<LongVersionedEntity>("queueItems");
            setItemReviewerAction.Namespace = ODATA_QUEUES_NAMESPACE;

            var unsetItemReviewerAction = builder.EntityType<QueueItemDto>()
                .Collection
               .Action("UnsetItemReviewer")
               .Returns<BulkOperationResponseDto<long>>();
            unsetItemReviewerAction.CollectionParameter<LongVersionedEntity>("queueItems");
            unsetItemReviewerAction.Namespace = ODATA_QUEUES_NAMESPACE;

            // Returns users from the Users set, which SetupUsers adds to later through the same
            // name.
            builder.EntityType<QueueItemDto>()
                .Collection
               .Function("GetReviewers")
               .ReturnsCollectionFromEntitySet<UserDto>("Users");

            builder.EntitySet<QueueItemCommentDto>("QueueItemComments");

            // Collection-bound, so the item is picked by an explicit long queueItemId.
            // GetQueueItemEventsHistory follows the same pattern for events.
            builder.EntityType<QueueItemCommentDto>()
               .Collection
               .Function("GetQueueItemCommentsHistory")
               .ReturnsCollectionFromEntitySet<QueueItemCommentDto>("QueueItemComments")
               .Parameter<long>("queueItemId");

            builder.EntitySet<QueueItemEventDto>("QueueItemEvents");

            builder.EntityType<QueueItemEventDto>()
              .Collection
              .Function("GetQueueItemEventsHistory")
              .ReturnsCollectionFromEntitySet<QueueItemEventDto>("QueueItemEvents")
              .Parameter<long>("queueItemId");
        }

        [CLSCompliant(false)]
        private static void SetupJobs(ODataConventionModelBuilder builder)
        {
            // StartJobs takes one StartProcessDto and returns a collection of jobs from the Jobs
            // set, since a single start may create several jobs.
            builder.EntitySet<JobDto>("Jobs")
                .EntityType
                .Collection
                .Action("StartJobs")
                .ReturnsCollectionFromEntitySet<JobDto>("Jobs")
                .Parameter<StartProcessDto>("startInfo");

            // Bound to a single job. The strategy parameter is the StopStrategy enum, so only that
            // enum's values are valid input.
            builder.EntityType<JobDto>()
                .Action("StopJob")
                .Parameter<StopStrategy>("strategy");
        }

        [CLSCompliant(false)]
        private static void SetupRoles(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<RoleDto>("Roles");

            // Role functions take an int key, while environment, schedule and organization unit
            // keys are long.
            builder.EntityType<RoleDto>()
                .Collection
                .Function("GetUsersForRole")
                .ReturnsCollectionFromEntitySet<UserDto>("Users")
                .Parameter<int>("key");

            builder.EntityType<RoleDto>()
                .Collection
                .Function("GetUserIdsForRole")
                .Returns<List<long>>()
                .Parameter<int>("key");

            // Bound to one role. Two long collections let one call add some users and remove
            // others, the same shape as SetRobots and the organization unit SetUsers.
            var setUsersAction = builder.EntityType<RoleDto>()
               .Action("SetUsers");
            setUsersAction.CollectionParameter<long>("addedUserIds");
            setUsersAction.CollectionParameter<long>("removedUserIds");
        }

        [CLSCompliant(false)]
        private static void SetupPermissions(ODataConventionModelBuilder builder)
        {
            builder.EntitySet<PermissionDto>("Permissions");
        }

        [CLSCompliant(false)]
        private static void SetupUsers(ODataConventionModelBuilder builder)
        {
            var usersConfiguration = builder.EntitySet<UserDto>("Users");

            // Collection-bound and parameterless. It returns a UserPermissionsCollection rather
            // than entities.
            usersConfiguration.EntityType
                .Collection
                .Function("GetCurrentPermissions")
                .Returns<UserPermissionsCollection>();

            // Takes no parameter and returns a single user from the Users set.
            usersConfiguration.EntityType
                .Collection
                .Function("GetCurrentUser")
                .ReturnsFromEntitySet<UserDto>("Users");

            // Bound to one user. It takes a role name string and a bool toggle.
            var toggleRoleAction = builder.EntityType<UserDto>()
                .Action("ToggleRole");
            toggleRoleAction.Parameter<string>("role");
            toggleRoleAction.Parameter<bool>("toggle");

            // Collection-bound. It takes a group and domain string plus a collection of role
            // names.
            var importUsersAction = builder.EntityType<UserDto>()
                .Collection
                .Action("ImportUsers");
            importUsersAction.Parameter<string>("group");
            importUsersAction.Parameter<string>("domain");
            importUsersAction.CollectionParameter<string>("rolesList");

            if (ConfigurationReader.IsOrganizationUnitEnabled)
            {
                // Appended only when organization units are enabled, so ImportUsers gains a
                // fourth, long-collection parameter in that case only.
                importUsersAction.CollectionParameter<long>("organizationUnitIds");

                // Also exists only when the flag is on. It mirrors ToggleRole, with a long unit id
                // and a bool toggle.
                var toggleOrganizationUnitAction = builder.EntityType<UserDto>()
                .Action("ToggleOrganizationUnit");
                toggleOrganizationUnitAction.Parameter<long>("organizationUnitId");
                toggleOrganizationUnitAction.Parameter<bool>("toggle");
            }

            builder.EntityType<UserDto>()
                   .Action("ChangePassword")
                   .Parameter<ChangePasswordDto>("changePasswordDto");

            // Bound to one user and declares a bool return. It differs from Tenants SetActive,
            // which is collection-bound and takes a list of ids.
            builder.EntityType<UserDto>()
                   .Action("SetActive")
                   .Returns<bool>()
                   .Parameter<bool>("active");
        }

        [CLSCompliant(false)]
        private static void SetupAlerts(ODataConventionModelBuilder builder)
        {
            // The set configuration is kept so all three alert operations can be attached through
            // its EntityType.
            var alertsConfiguration = builder.EntitySet<AlertDto>("Alerts");

            alertsConfiguration.EntityType.Collection
                .Function("GetUnreadCount")
                .Returns<long>();

            // Takes a collection of Guid ids and declares a long return. Returns is called on the
            // stored action after the parameter is added.
            var markAsReadAction = alertsConfiguration.EntityType.Collection
                .Action("MarkAsRead");
            markAsReadAction.CollectionParameter<Guid>("ids");
            markAsReadAction.Returns<long>();

            // ProcessAlertDto is added as a complex type so RaiseProcessAlert can accept it as a
            // structured parameter.
            builder.AddComplexType(typeof(ProcessAlertDto));

            alertsConfiguration.EntityType.Collection
                .Action("RaiseProcessAlert")
                .Parameter<ProcessAlertDto>("processAlert");
        }

        [CLSCompliant(false)]
        private static void SetupAuditLogs(ODataConventionModelBuilder builder)
        {
            var auditLogsConfiguration = builder.EntitySet<AuditLogDto>("AuditLogs");

            // Returns a collection of AuditLogEntityDto values for one audit log chosen by a long
            // auditLogId.
            auditLogsConfiguration.EntityType
                .Collection
                .Function("GetAuditLogDetails")
                .ReturnsCollection<UiPath.Application.Dto.AuditLogEntityDto>()
                .Parameter<long>("auditLogId");

            auditLogsConfiguration.EntityType
               .Collection
               .Function("Reports")
               .Returns<byte[]>();
        }

        [CLSCompliant(false)]
        private static void SetupOrganizationUnits(ODataConventionModelBuilder builder)
        {
            // Runs only when ConfigureModelBuilder finds organization units enabled. Its functions
            // follow the same key, ids and SetUsers pattern as Roles, but with long keys.
            builder.EntitySet<OrganizationUnitDto>("OrganizationUnits");

            builder.EntityType<OrganizationUnitDto>()
                .Collection
                .Function("GetUsersForUnit")
                .ReturnsCollectionFromEntitySet<UserDto>("Users")
                .Parameter<long>("key");

            builder.EntityType<OrganizationUnitDto>()
                .Collection
                .Function("GetUserIdsForUnit")
                .Returns<List<long>>()
                .Parameter<long>("key");

            var setUsersAction = builder.EntityType<OrganizationUnitDto>()
               .Action("SetUsers");
            setUsersAction.CollectionParameter<long>("addedUserIds");
            setUsersAction.CollectionParameter<long>("removedUserIds");
        }
    }
}

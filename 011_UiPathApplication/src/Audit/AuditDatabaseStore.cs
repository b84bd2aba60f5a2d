/*
 * Stores audit records in the database and reads them back for display and export. A write inserts
 * an audit header and gets its id, bulk-inserts that header's entity entries under the id, and may
 * later update the header. Reads project headers to DTOs and hide organization-unit records when
 * that feature is off in configuration. Each listed header also gets a localized sentence built
 * from its component and action. Entry reads look up each changed entity's newest earlier entry so
 * the mapper can show before and after states, and export is handed to a generic export builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper.QueryableExtensions;
using Newtonsoft.Json;
using UiPath.Application.Dto;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Dto.Mappings.Audit;
using UiPath.Application.Interfaces;
using UiPath.Application.Reports;
using UiPath.Application.Services;
using UiPath.Core;
using UiPath.Core.Audit;
using UiPath.Core.Enums;
using UiPath.Core.Model;
using UiPath.Core.Model.Audit;
using UiPath.Core.Model.Query;
using UiPath.Core.Services.Audit;
using Resources = UiPath.Core.Resources;

namespace UiPath.Application.Audit
{
    /// <summary>
    /// Acts as the database-backed audit store; the two managers hold audit headers and their
    /// per-entity entries.
    /// </summary>
    public class AuditDatabaseStore : UiPathAppServiceBase, IAuditStore
    {
        private readonly AuditLogsManager                 _auditLogsManager;
        private readonly AuditLogEntitiesManager          _auditLogEntitiesManager;
        private readonly AuditDetailsComponentMapper      _auditDetailsComponentMapper;

        public AuditDatabaseStore(
            AuditLogsManager auditLogsManager,
            AuditLogEntitiesManager auditLogEntitiesManager,
            AuditDetailsComponentMapper auditDetailsComponentMapper)
        {
            _auditLogsManager = auditLogsManager;
            _auditLogEntitiesManager = auditLogEntitiesManager;
            _auditDetailsComponentMapper = auditDetailsComponentMapper;
        }

        /// <summary>
        /// The returned id is the value callers pass as infoId to InsertEntries, so the header must
        /// be inserted before its entries.
        /// </summary>
        public long InsertInfo(AuditorInfo auditInfo)
        {
            var entity = UiAuditLog.CreateFromAuditorInfo(auditInfo);

            return _auditLogsManager.InsertAndGetId(entity);
        }

        public void InsertEntries(IEnumerable<AuditorEntry> entries, long infoId)
        {
            // An empty sequence skips the bulk insert entirely.
            if (entries.Any())
            {
                // The Select is lazy, so the entity objects are built only when BulkInsert
                // enumerates them, each tagged with the header id.
                var entities = entries.Select(x => UiAuditLogEntity.CreateFromAuditorEntry(x, infoId));

                _auditLogEntitiesManager.BulkInsert(entities);
            }
        }

        /// <summary>
        /// The entity is rebuilt from auditInfo rather than loaded first, so the update writes
        /// whatever values auditInfo carries.
        /// </summary>
        public void UpdateInfo(AuditorInfo auditInfo)
        {
            var entity = UiAuditLog.CreateFromAuditorInfo(auditInfo);

            _auditLogsManager.Update(entity);
        }

        public QueryResult<AuditLogDto> FindAll(IQueryOptions<AuditLogDto, long> queryOptions)
        {
            // Projection to AuditLogDto happens on the query, with any requested expand
            // properties.
            var query = _auditLogsManager
                .FindAll()
                .ProjectTo<AuditLogDto>((IDictionary<string, object>)null, queryOptions.GetExpandProperties());

            // The filter is added before counting, so the total count also excludes
            // organization-unit records when the feature is off.
            if (!ConfigurationReader.IsOrganizationUnitEnabled)
            {
                query = query.Where(x => x.Component != AuditComponent.OrganizationUnit);
            }

            // Count and list both come from the same filtered query, via the query options.
            var count = queryOptions.GetCount(query);
            var list = queryOptions.GetList(query);

            // These per-row steps run on the materialized list, after the query has executed.
            list.ForEach(audit =>
            {
                audit.ExecutionTime = Abp.Timing.Clock.Normalize(audit.ExecutionTime);
                // The text depends on localized resources and, for status changes, on parsing the
                // JSON parameters.
                audit.OperationText = GetOperationText(audit);
            });

            return new QueryResult<AuditLogDto>(list, count);
        }

        public async Task<QueryResult<AuditLogEntityDto>> FindEntriesAsync(long auditLogId)
        {
            // Loads the header together with its Entities collection.
            var auditLog = await _auditLogsManager.GetInstanceAsync(auditLogId, new[] { "Entities" }, true);
            if (!ConfigurationReader.IsOrganizationUnitEnabled)
            {
                // Entries for organization units and user-to-organization-unit links are removed
                // in memory here, mirroring the component filter in FindAll.
                auditLog.Entities = auditLog.Entities.Where(x => x.EntityName != "UserOrganizationUnit"
                    && x.EntityName != "OrganizationUnit").ToList();
            }

            var auditLogDto = ModelFactory.CreateModelFor(auditLog);

            // The total reflects the entries left after the organization-unit filter.
            var totalCount = auditLog.Entities.Count;

            // This stays an unexecuted query; it serves only as the subquery in the lookup of
            // previous entries below.
            var currentEntities = _auditLogEntitiesManager
                .FindAll()
                .Where(e => e.AuditLogId == auditLogId);

            List<AuditLogEntityDto> previousEntities = null;
            // Previous state is looked up only for actions other than Create and Delete; for those
            // two, null is passed to the mapper.
            if (auditLogDto.Action != AuditAction.Create && auditLog.Action != AuditAction.Delete)
            {
                // For each entity touched by this log, keeps the entry with the highest id below
                // the current one. Example: entity X has entries 5 and 12 from older logs and 20
                // in this one; the candidates are 5 and 12, and the group's descending order picks
                // 12.
                previousEntities = _auditLogEntitiesManager
                .FindAll()
                .Where(e => currentEntities.Any(ce => e.EntityId == ce.EntityId && e.EntityName == ce.EntityName && e.Id < ce.Id))
                .GroupBy(e => new { e.EntityId, e.EntityName })
                .Select(g => g.OrderByDescending(e => e.Id).FirstOrDefault())
                .ToList()
                .Select(ModelFactory.CreateModelFor)
                .ToList();
            }

            // The mapper pairs the log's own entries with the previous ones to build the detail
            // rows; the count passed is the filtered entry total, not the length of the mapped
            // list.
            var queryResult = new QueryResult<AuditLogEntityDto>(
                _auditDetailsComponentMapper.Map(auditLogDto, previousEntities).ToList(),
                totalCount);

            return queryResult;
        }

        public Task Export(
            IExportWriter<AuditLogDto> exportWriter,
            Core.Model.Query.IQueryOptions<AuditLogDto, long> queryOptions,
            Stream stream,
            CancellationToken cancellationToken)
        {
            // Export reuses the generic builder over the headers manager, with the given writer
            // and this service's logger.
            var exportBuilder = new ExportBuilder<UiAuditLog, AuditLogDto>(
                _auditLogsManager,
                exportWriter,
                Logger,
                true);

            return exportBuilder.Export(queryOptions, stream, cancellationToken);
        }

        /// <summary>
        /// Builds a display sentence. The component resource is a format string whose arguments are
        /// user name, action text and display name, in that order.
        /// </summary>
        public static string GetOperationText(AuditLogDto item)
        {
            // A component not matched below leaves this empty, and the final return then yields an
            // empty string whatever the action.
            var componentText = string.Empty;
            switch (item.Component)
            {
                case AuditComponent.Assets:
                    componentText = Resources.ResourcesCommon.Audit_Assets;
                    break;

                case AuditComponent.Comment:
                    componentText = Resources.ResourcesCommon.Audit_Comments;
                    break;

                case AuditComponent.Environment:
                    componentText = Resources.ResourcesCommon.Audit_Environments;
                    break;

                case AuditComponent.Job:
                    componentText = Resources.ResourcesCommon.Audit_Jobs;
                    break;

                case AuditComponent.Package:
                    componentText = Resources.ResourcesCommon.Audit_Packages;
                    break;
                case AuditComponent.Process:
                    componentText = Resources.ResourcesCommon.Audit_Processes;
                    break;

                case AuditComponent.Queue:
                    componentText = Resources.ResourcesCommon.Audit_Queues;
                    break;

                case AuditComponent.Robot:
                    componentText = Resources.ResourcesCommon.Audit_Robots;
                    break;

                case AuditComponent.Role:
                    componentText = Resources.ResourcesCommon.Audit_Roles;
                    break;

                case AuditComponent.Schedule:
                    componentText = Resources.ResourcesCommon.Audit_Schedules;
                    break;

                case AuditComponent.Settings:
                    componentText = Resources.ResourcesCommon.Audit_Settings;
                    break;

                case AuditComponent.OrganizationUnit:
                    componentText = Resources.ResourcesCommon.Audit_OrganizationUnit;
                    break;

                case AuditComponent.User:
                    componentText = Resources.ResourcesCommon.Audit_Users;
                    break;

                case AuditComponent.License:
                    componentText = Resources.ResourcesCommon.Audit_License;
                    break;
                case AuditComponent.Tenant:
                    componentText = Resources.ResourcesCommon.Audit_Tenant;
                    break;
            }

            var actionText = string.Empty;
            switch (item.Action)
            {
                // Some controllers name their operations by the data layer's entry actions.
                case AuditAction.Added:
                case AuditAction.Create:
                    actionText = Resources.ResourcesCommon.Audit_UserCreated;
                    break;

                case AuditAction.Update:
                    actionText = Resources.ResourcesCommon.Audit_UserUpdated;
                    break;

                case AuditAction.Deleted:
                case AuditAction.Delete:
                    // Deleting a package is described as removing versions instead of as a plain
                    // delete.
                    if (item.Component == AuditComponent.Package)
                    {
                        actionText = Resources.ResourcesCommon.Audit_UserRemovedVersions;
                    }
                    else
                    {
                        actionText = Resources.ResourcesCommon.Audit_UserDeleted;
                    }
                    break;

                case AuditAction.Start:
                    actionText = Resources.ResourcesCommon.Audit_UserStarted;
                    break;

                case AuditAction.Stop:
                    actionText = Resources.ResourcesCommon.Audit_UserStopped;
                    break;

                case AuditAction.Associate:
                    actionText = GetAssociateMessage(item);
                    break;

                case AuditAction.ChangeStatus:
                    actionText = GetChangeStatusMessage(item);
                    break;

                // Import replaces the component text as well, so the sentence always uses the
                // trimmed users format.
                case AuditAction.Import:
                    actionText = Resources.ResourcesCommon.Audit_UserImportedUsers;
                    componentText = Resources.ResourcesCommon.Audit_Users_Trimmed;
                    break;

                case AuditAction.Upload:
                    actionText = Resources.ResourcesCommon.Audit_UserUploaded;
                    break;

                case AuditAction.ChangePassword:
                    actionText = Resources.ResourcesCommon.Audit_UserChangedPassword;
                    break;

                // Tenant registration returns at once with its own format, so it does not need a
                // component text.
                case AuditAction.RegisterTenant:
                    return string.Format(Resources.ResourcesCommon.Audit_RegisteredTenant, item.DisplayName);
            }

            // Example: component Robot with action Start formats the robots resource with the user
            // name, the started text and the display name.
            return !string.IsNullOrEmpty(componentText) ? string.Format(componentText, item.UserName, actionText, item.DisplayName) : string.Empty;
        }

        /// <summary>
        /// Picks the association wording for the component; other components get the generic
        /// associated text.
        /// </summary>
        private static string GetAssociateMessage(AuditLogDto item)
        {
            switch (item.Component)
            {
                case AuditComponent.Environment:
                    return Resources.ResourcesCommon.Audit_UserAssociatedRobot;

                case AuditComponent.User:
                    return Resources.ResourcesCommon.Audit_UserAssociatedUsers;

                case AuditComponent.Role:
                    return Resources.ResourcesCommon.Audit_UserAssociatedUserRoles;
                case AuditComponent.OrganizationUnit:
                    return Resources.ResourcesCommon.Audit_UserAssociatedOrganizationUnits;
            }
            return Resources.ResourcesCommon.Audit_UserAssociated;
        }

        /// <summary>
        /// Reads the enabled or active flag from the JSON in Parameters to choose the wording, for
        /// schedules and users only.
        /// </summary>
        private static string GetChangeStatusMessage(AuditLogDto item)
        {
            switch (item.Component)
            {
                case AuditComponent.Schedule:
                    // The anonymous object is only a shape for deserialization: it names the
                    // nested property to read and fixes its type as bool.
                    var scheduleParameters = new { setEnabledParameters = new { enabled = false } };
                    var scheduleDeactivate = JsonConvert.DeserializeAnonymousType(item.Parameters, scheduleParameters);

                    if (!scheduleDeactivate.setEnabledParameters.enabled)
                    {
                        return Resources.ResourcesCommon.Audit_UserDisabled;
                    }
                    else
                    {
                        return Resources.ResourcesCommon.Audit_UserEnabled;
                    }

                case AuditComponent.User:
                    // Same approach for users: setUserActiveParameters.active true gives the
                    // active text, and false gives the deactivated text.
                    var userParameters = new { setUserActiveParameters = new { active = false } };
                    var userActive = JsonConvert.DeserializeAnonymousType(item.Parameters, userParameters);

                    if (!userActive.setUserActiveParameters.active)
                    {
                        return Resources.ResourcesCommon.Audit_UserSetDeactivated;
                    }
                    else
                    {
                        return Resources.ResourcesCommon.Audit_UserSetActive;
                    }
            }

            // Components other than Schedule and User get the generic status-changed text without
            // reading Parameters.
            return Resources.ResourcesCommon.Audit_UserChangedStatus;
        }
    }
}

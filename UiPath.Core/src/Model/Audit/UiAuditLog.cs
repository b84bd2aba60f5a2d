/*
 * Adds a component, action, display name and version to the framework's audit log rows, plus child
 * rows for each entity the operation touched. The two factory methods build these rows from the
 * auditor's data. An entity row points at its log through AuditLogId, so the log's id must be
 * known before CreateFromAuditorEntry is called for its entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Abp.Auditing;
using Abp.Domain.Entities;
using Newtonsoft.Json;
using UiPath.Core.Audit;
using UiPath.Core.Enums;

namespace UiPath.Core.Model.Audit
{
    /// <summary>
    /// An audited operation, kept with the framework's audit log rows and told apart from them by
    /// the component, action and entities it adds.
    /// </summary>
    [Table("AuditLogs")]
    public class UiAuditLog : AuditLog
    {
        public AuditComponent Component { get; set; }

        public AuditAction Action { get; set; }

        public string DisplayName { get; set; }

        public long? EntityId { get; set; }

        public AuditVersion Version { get; set; }

        /// <summary>
        /// Links the base class's UserId to this program's user entity.
        /// </summary>
        [ForeignKey(nameof(UserId))]
        public virtual UiPath.Core.Model.Users.UiUser User { get; set; }

        /// <summary>
        /// Names the child's AuditLogId as the key, so Entities loads the rows whose AuditLogId
        /// equals this log's Id.
        /// </summary>
        [ForeignKey(nameof(UiAuditLogEntity.AuditLogId))]
        public virtual ICollection<UiAuditLogEntity> Entities { get; set; }

        /// <summary>
        /// Copies the fields one for one. A null Id becomes 0, the default key, so the row counts
        /// as new.
        /// </summary>
        public static UiAuditLog CreateFromAuditorInfo(AuditorInfo info)
        {
            return new UiAuditLog
            {
                Id = info.Id ?? 0,
                Component = info.Component,
                Action = info.Action,
                DisplayName = info.DisplayName,
                EntityId = info.EntityId,
                Version = info.Version,
                TenantId = info.TenantId,
                UserId = info.UserId,
                ImpersonatorUserId = info.ImpersonatorUserId,
                ImpersonatorTenantId = info.ImpersonatorTenantId,
                ServiceName = info.ServiceName,
                MethodName = info.MethodName,
                Parameters = info.Parameters,
                ExecutionTime = info.ExecutionTime,
                ExecutionDuration = info.ExecutionDuration,
                ClientIpAddress = info.ClientIpAddress,
                ClientName = info.ClientName,
                BrowserInfo = info.BrowserInfo
            };
        }
    }

    /// <summary>
    /// One entity of an audited operation, with its values as JSON.
    /// </summary>
    [Table("AuditLogEntities")]
    public class UiAuditLogEntity : Entity<long>
    {
        public long AuditLogId { get; set; }

        public long? EntityId { get; set; }

        /// <summary>
        /// The column holds at most 256 characters.
        /// </summary>
        [MaxLength(256)]
        public string EntityName { get; set; }

        public AuditAction Action { get; set; }

        public string CustomData { get; set; }

        /// <summary>
        /// The values are serialized with Newtonsoft's default settings, and a null Values is
        /// stored as the text "null".
        /// </summary>
        public static UiAuditLogEntity CreateFromAuditorEntry(AuditorEntry entry, long auditLogId)
        {
            return new UiAuditLogEntity
            {
                AuditLogId = auditLogId,
                EntityId = entry.EntityId,
                EntityName = entry.EntityName,
                Action = entry.Action,
                CustomData = JsonConvert.SerializeObject(entry.Values)
            };
        }
    }
}

using System;
using UiPath.Core.Enums;

namespace UiPath.Core.Audit
{
    /// <summary>
    /// The audited operation: who did what, on which component, when and how long it took.
    /// </summary>
    public class AuditorInfo
    {
        public long? Id { get; set; }

        public AuditComponent Component { get; set; }

        public AuditAction Action { get; set; }

        public int? TenantId { get; set; }

        public long? UserId { get; set; }

        public long? ImpersonatorUserId { get; set; }

        public int? ImpersonatorTenantId { get; set; }

        public string ServiceName { get; set; }

        public string MethodName { get; set; }

        public string Parameters { get; set; }

        public DateTime ExecutionTime { get; set; }

        public int ExecutionDuration { get; set; }

        public string ClientIpAddress { get; set; }

        public string ClientName { get; set; }

        public string BrowserInfo { get; set; }

        public AuditVersion Version { get; set; }

        /// <summary>
        /// Keep the operation even when it changed no entity.
        /// </summary>
        public bool PersistWithoutChanges { get; set; }

        public long? EntityId { get; set; }

        public string DisplayName { get; set; }
    }
}

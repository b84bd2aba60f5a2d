/*
 * One audit log entry as sent to clients: who acted and from which client, which service method
 * ran, when and for how long, what action on which component, and the entities it touched. It has
 * only get/set properties; the Id comes from EntityDto<long>.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto
{
    public class AuditLogDto : EntityDto<long>
    {
        public string ServiceName { get; set; }

        public string MethodName { get; set; }

        public string Parameters { get; set; }

        public DateTime ExecutionTime { get; set; }

        public int ExecutionDuration { get; set; }

        public string ClientIpAddress { get; set; }

        public string ClientName { get; set; }

        public string BrowserInfo { get; set; }

        public string DisplayName { get; set; }

        public AuditAction Action { get; set; }

        public AuditComponent Component { get; set; }

        /// <summary>
        /// Nullable, so an entry can name no single entity; UserId and UserType are nullable too,
        /// so an entry can carry no user.
        /// </summary>
        public long? EntityId { get; set; }

        public AuditVersion Version { get; set; }

        public long? UserId { get; set; }

        public string UserName { get; set; }

        public UserType? UserType { get; set; }

        /// <summary>
        /// No initializer, so the list is null until filled.
        /// </summary>
        public List<AuditLogEntityDto> Entities { get; set; }

        /// <summary>
        /// The entry as a sentence: who did what to which entity.
        /// </summary>
        public string OperationText { get; set; }
    }
}

/*
 * One entity touched by an audit entry, linked back to it by AuditLogId, with its own action and
 * free-form CustomData text.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto
{
    public class AuditLogEntityDto : EntityDto<long>
    {
        public long AuditLogId { get; set; }

        public long? EntityId { get; set; }

        public string EntityName { get; set; }

        public AuditAction Action { get; set; }

        public string CustomData { get; set; }
    }
}

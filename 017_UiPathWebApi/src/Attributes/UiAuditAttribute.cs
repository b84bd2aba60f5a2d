/*
 * Method-level attribute holding an audit component, an audit action and a PersistWithoutChanges
 * flag.
 */
using System;
using Abp.WebApi.Authorization;
using UiPath.Core.Enums;

namespace UiPath.WebApi.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UiAuditAttribute : Attribute
    {
        public AuditComponent Component { get; set; }

        public AuditAction Action { get; set; }

        public bool PersistWithoutChanges { get; set; }
    }
}

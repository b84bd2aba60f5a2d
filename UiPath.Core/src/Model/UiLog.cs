using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    /// <summary>
    /// A log line a robot sent.
    /// </summary>
    [Table("Logs")]
    public class UiLog : Entity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public virtual LogLevel Level { get; set; }

        public virtual string WindowsIdentity { get; set; }

        public virtual string ProcessName { get; set; }

        public virtual DateTime TimeStamp { get; set; }

        public virtual string Message { get; set; }

        public virtual Guid? JobKey { get; set; }

        public virtual string RawMessage { get; set; }

        public virtual string RobotName { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

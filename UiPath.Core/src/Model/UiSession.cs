using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    /// <summary>
    /// The last reported state of a robot; at most one per robot.
    /// </summary>
    [Table("Sessions")]
    public class UiSession : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public virtual long RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public virtual RobotState State { get; set; }

        public virtual long? JobId { get; set; }

        [ForeignKey(nameof(JobId))]
        public virtual UiJob Job { get; set; }

        public virtual DateTime ReportingTime { get; set; }

        public virtual string Info { get; set; }

        public virtual bool IsUnresponsive { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

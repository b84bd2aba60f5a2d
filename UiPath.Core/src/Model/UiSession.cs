/*
 * Maps a robot's reported state to the Sessions table, with links to the robot and, optionally,
 * its job. The row is audited and soft-deleted through its full-audited base, and it is scoped to
 * a tenant and an organization unit.
 */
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
        public long RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public RobotState State { get; set; }

        /// <summary>
        /// Nullable, so a session may point at no job; the Job navigation then stays null.
        /// </summary>
        public long? JobId { get; set; }

        [ForeignKey(nameof(JobId))]
        public virtual UiJob Job { get; set; }

        public DateTime ReportingTime { get; set; }

        public string Info { get; set; }

        public bool IsUnresponsive { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

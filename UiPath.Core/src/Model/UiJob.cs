/*
 * One run of a release on one robot: its Guid key, state, info text and start and end times. It
 * can also point at the schedule that started it and carry a batch key.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    [Table("Jobs")]
    public class UiJob : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public Guid Key { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public JobState State { get; set; }

        public string Info { get; set; }

        public Guid? BatchExecutionKey { get; set; }

        /// <summary>
        /// RobotId and ReleaseId are not nullable, so every job must have both a robot and a
        /// release.
        /// </summary>
        public long RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public long ReleaseId { get; set; }

        [ForeignKey(nameof(ReleaseId))]
        public virtual UiRelease Release { get; set; }

        /// <summary>
        /// Null when the job was not started by a schedule.
        /// </summary>
        public long? StartingScheduleId { get; set; }

        [ForeignKey(nameof(StartingScheduleId))]
        public virtual UiProcessSchedule StartingSchedule { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

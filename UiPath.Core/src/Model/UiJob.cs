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
        public virtual Guid Key { get; set; }

        public virtual DateTime? StartTime { get; set; }

        public virtual DateTime? EndTime { get; set; }

        public virtual JobState State { get; set; }

        public virtual string Info { get; set; }

        public virtual Guid? BatchExecutionKey { get; set; }

        public virtual long RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public virtual long ReleaseId { get; set; }

        [ForeignKey(nameof(ReleaseId))]
        public virtual UiRelease Release { get; set; }

        public virtual long? StartingScheduleId { get; set; }

        [ForeignKey(nameof(StartingScheduleId))]
        public virtual UiProcessSchedule StartingSchedule { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    [Table("ProcessSchedules")]
    public class UiProcessSchedule : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public virtual bool Enabled { get; set; }

        [Required]
        [MaxLength(255)]
        public virtual string Name { get; set; }

        public virtual long ReleaseId { get; set; }

        [ForeignKey(nameof(ReleaseId))]
        public virtual UiRelease Release { get; set; }

        public virtual string StartProcessCron { get; set; }

        public virtual string StartProcessCronDetails { get; set; }

        public virtual DateTime? StartProcessNextOccurrence { get; set; }

        /// <summary>
        /// A <see cref="StartStrategies"/> value, or the number of robots to start on.
        /// </summary>
        public virtual int StartStrategy { get; set; }

        /// <summary>
        /// The robots of a schedule that starts on specific robots.
        /// </summary>
        public virtual ICollection<UiRobot> ExecutorRobots { get; set; }

        public virtual string StopProcessExpression { get; set; }

        public virtual StopStrategy? StopStrategy { get; set; }

        /// <summary>
        /// The key of the scheduler's job that starts this schedule.
        /// </summary>
        public virtual string ExternalJobKey { get; set; }

        [MaxLength(80)]
        public virtual string TimeZoneId { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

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
        public bool Enabled { get; set; }

        [Required]
        [MaxLength(255)]
        public string Name { get; set; }

        public long ReleaseId { get; set; }

        [ForeignKey(nameof(ReleaseId))]
        public virtual UiRelease Release { get; set; }

        public string StartProcessCron { get; set; }

        public string StartProcessCronDetails { get; set; }

        public DateTime? StartProcessNextOccurrence { get; set; }

        /// <summary>
        /// A <see cref="StartStrategies"/> value, or the number of robots to start on.
        /// </summary>
        public int StartStrategy { get; set; }

        /// <summary>
        /// The robots of a schedule that starts on specific robots.
        /// </summary>
        public virtual ICollection<UiRobot> ExecutorRobots { get; set; }

        public string StopProcessExpression { get; set; }

        public StopStrategy? StopStrategy { get; set; }

        /// <summary>
        /// The key of the scheduler's job that starts this schedule.
        /// </summary>
        public string ExternalJobKey { get; set; }

        [MaxLength(80)]
        public string TimeZoneId { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

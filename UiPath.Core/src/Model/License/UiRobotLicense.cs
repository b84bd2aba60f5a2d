using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace UiPath.Core.Model.License
{
    /// <summary>
    /// A license seat taken by a connected robot: one at most per robot, keyed by the robot's id.
    /// </summary>
    [Table("RobotLicenses")]
    public class UiRobotLicense : Entity<long>, IMustHaveTenant
    {
        [NotMapped]
        public override long Id { get => RobotId; set => RobotId = value; }

        [Key]
        public long RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public DateTime Timestamp { get; set; }

        public int TenantId { get; set; }
    }

    /// <summary>
    /// When a robot took and released a license seat.
    /// </summary>
    [Table("RobotLicenseLogs")]
    public class UiRobotLicenseLog : Entity<long>, IMustHaveTenant
    {
        public long RobotId { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int TenantId { get; set; }
    }
}

using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace UiPath.Core.Model.License
{
    /// <summary>
    /// A license seat taken by a connected robot.
    /// </summary>
    [Table("RobotLicenses")]
    public class UiRobotLicense : Entity<long>, IMustHaveTenant
    {
        public virtual long RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public virtual DateTime Timestamp { get; set; }

        public virtual int TenantId { get; set; }
    }

    /// <summary>
    /// When a robot took and released a license seat.
    /// </summary>
    [Table("RobotLicenseLogs")]
    public class UiRobotLicenseLog : Entity<long>, IMustHaveTenant
    {
        public virtual long RobotId { get; set; }

        public virtual DateTime StartDate { get; set; }

        public virtual DateTime? EndDate { get; set; }

        public virtual int TenantId { get; set; }
    }
}

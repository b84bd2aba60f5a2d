using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    [Table("Robots")]
    public class UiRobot : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        /// <summary>
        /// The key the robot identifies itself with (a GUID in "D" format).
        /// </summary>
        [Required]
        [StringLength(255)]
        public virtual string Key { get; set; }

        [Required]
        [StringLength(19)]
        public virtual string Name { get; set; }

        [StringLength(50)]
        public virtual string MachineName { get; set; }

        [StringLength(100)]
        public virtual string Username { get; set; }

        [StringLength(500)]
        public virtual string Description { get; set; }

        public virtual RobotType Type { get; set; }

        /// <summary>
        /// The robot's execution settings as JSON.
        /// </summary>
        public virtual string ExecutionSettingsData { get; set; }

        public virtual ICollection<UiEnvironment> Environments { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

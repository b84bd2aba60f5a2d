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
        public string Key { get; set; }

        /// <summary>
        /// The machine's licence key: the robots of one machine share it.
        /// </summary>
        [StringLength(255)]
        public string LicenseKey { get; set; }

        [Required]
        [StringLength(19)]
        public string Name { get; set; }

        [StringLength(50)]
        public string MachineName { get; set; }

        [StringLength(100)]
        public string UserName { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        public RobotType Type { get; set; }

        /// <summary>
        /// The robot's execution settings as JSON.
        /// </summary>
        public string ExecutionSettingsData { get; set; }

        /// <summary>
        /// The robot's licence when it holds one.
        /// </summary>
        public virtual UiPath.Core.Model.License.UiRobotLicense License { get; set; }

        public virtual ICollection<UiEnvironment> Environments { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

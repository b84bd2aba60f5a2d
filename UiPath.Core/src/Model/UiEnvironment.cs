/*
 * A named, typed group of robots for one tenant and organization unit, with its robots reached
 * through the Robots collection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    [Table("Environments")]
    public class UiEnvironment : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        /// <summary>
        /// Required, with at most 100 characters.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string Name { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        public EnvironmentType Type { get; set; }

        public virtual ICollection<UiRobot> Robots { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

/*
 * A queue's settings for one tenant and organization unit: its name, description, retry limit and
 * whether references must be unique. Queue items and processing records point to it by
 * QueueDefinitionId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace UiPath.Core.Model.Queues
{
    [Table("QueueDefinitions")]
    public class UiQueueDefinition : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        [Required]
        [StringLength(128)]
        public string Name { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        public int MaxNumberOfRetries { get; set; }

        public bool AcceptAutomaticallyRetry { get; set; }

        public bool EnforceUniqueReference { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

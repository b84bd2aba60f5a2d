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
        public virtual string Name { get; set; }

        [StringLength(500)]
        public virtual string Description { get; set; }

        public virtual int MaxNumberOfRetries { get; set; }

        public virtual bool AcceptAutomaticallyRetry { get; set; }

        public virtual bool EnforceUniqueReference { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

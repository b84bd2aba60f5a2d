using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Model.Queues
{
    [Table("QueueItemComments")]
    public class UiQueueItemComment : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public virtual long QueueItemId { get; set; }

        [MaxLength(512)]
        public virtual string Text { get; set; }

        [ForeignKey(nameof(CreatorUserId))]
        public virtual UiUser CreatorUser { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }

    /// <summary>
    /// A change of status or review of a queue item.
    /// </summary>
    [Table("QueueItemEvents")]
    public class UiQueueItemEvent : CreationAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public virtual long QueueItemId { get; set; }

        public virtual string Action { get; set; }

        public virtual string Data { get; set; }

        public virtual ProcessingStatus Status { get; set; }

        public virtual ReviewStatus ReviewStatus { get; set; }

        public virtual long? UserId { get; set; }

        [ForeignKey(nameof(UserId))]
        public virtual UiUser User { get; set; }

        public virtual long? ReviewerUserId { get; set; }

        [ForeignKey(nameof(ReviewerUserId))]
        public virtual UiUser ReviewerUser { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

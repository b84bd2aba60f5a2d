/*
 * Holds two kinds of row attached to a queue item by QueueItemId: free-text comments and the
 * events of its status and review. Both carry the tenant and organization unit. Comments get their
 * author through the audited base, while events name the acting user and the reviewer in their own
 * nullable columns.
 */
using System;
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
        public long QueueItemId { get; set; }

        /// <summary>
        /// The column holds at most 512 characters.
        /// </summary>
        [MaxLength(512)]
        public string Text { get; set; }

        /// <summary>
        /// CreatorUserId comes from the audited base, which the framework fills on insert; this
        /// links it to the user.
        /// </summary>
        [ForeignKey(nameof(CreatorUserId))]
        public virtual UiUser CreatorUser { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }

    /// <summary>
    /// A change of status or review of a queue item.
    /// </summary>
    [Table("QueueItemEvents")]
    public class UiQueueItemEvent : CreationAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        /// <summary>
        /// Timestamp is kept apart from the base's CreationTime, which records when the row was
        /// saved.
        /// </summary>
        public long QueueItemId { get; set; }

        /// <summary>
        /// When the event happened.
        /// </summary>
        public DateTime Timestamp { get; set; }

        public string Action { get; set; }

        public string Data { get; set; }

        public ProcessingStatus Status { get; set; }

        public ReviewStatus ReviewStatus { get; set; }

        /// <summary>
        /// Both user ids are nullable, so an event may have no acting user or no reviewer.
        /// </summary>
        public long? UserId { get; set; }

        [ForeignKey(nameof(UserId))]
        public virtual UiUser User { get; set; }

        public long? ReviewerUserId { get; set; }

        [ForeignKey(nameof(ReviewerUserId))]
        public virtual UiUser ReviewerUser { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using UiPath.Core.Model.Users;

namespace UiPath.Core.Model.Queues
{
    /// <summary>
    /// One attempt at one transaction of a queue; a retry is a new item that shares the key and
    /// points at the one before through AncestorId.
    /// </summary>
    [Table("QueueItems")]
    public class UiQueueItem : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public virtual long QueueDefinitionId { get; set; }

        [ForeignKey(nameof(QueueDefinitionId))]
        public virtual UiQueueDefinition Metadata { get; set; }

        public virtual ProcessingStatus Status { get; set; }

        public virtual ReviewStatus ReviewStatus { get; set; }

        public virtual long? ReviewerUserId { get; set; }

        [ForeignKey(nameof(ReviewerUserId))]
        public virtual UiUser ReviewerUser { get; set; }

        public virtual Guid Key { get; set; }

        [StringLength(128)]
        public virtual string Reference { get; set; }

        public virtual ProcessingExceptionType? ProcessingExceptionType { get; set; }

        public virtual string ProcessingExceptionReason { get; set; }

        public virtual string ProcessingExceptionDetails { get; set; }

        public virtual string ProcessingExceptionAssociatedImageFilePath { get; set; }

        public virtual DateTime? ProcessingExceptionCreationTime { get; set; }

        public virtual DateTime? DueDate { get; set; }

        public virtual bool HasDueDate { get; set; }

        public virtual QueueItemPriority Priority { get; set; }

        public virtual DateTime? DeferDate { get; set; }

        public virtual DateTime? StartProcessing { get; set; }

        public virtual DateTime? EndProcessing { get; set; }

        public virtual int SecondsInPreviousAttempts { get; set; }

        public virtual long? AncestorId { get; set; }

        public virtual int RetryNumber { get; set; }

        /// <summary>
        /// The item's content as JSON.
        /// </summary>
        public virtual string SpecificData { get; set; }

        public virtual string Output { get; set; }

        public virtual string Progress { get; set; }

        public virtual long? RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        public virtual long? CreatorJobId { get; set; }

        public virtual long? ExecutorJobId { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

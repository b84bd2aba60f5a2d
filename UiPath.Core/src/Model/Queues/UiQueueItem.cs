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
        public long QueueDefinitionId { get; set; }

        [ForeignKey(nameof(QueueDefinitionId))]
        public virtual UiQueueDefinition Metadata { get; set; }

        public ProcessingStatus Status { get; set; }

        public ReviewStatus ReviewStatus { get; set; }

        public long? ReviewerUserId { get; set; }

        [ForeignKey(nameof(ReviewerUserId))]
        public virtual UiUser ReviewerUser { get; set; }

        public Guid Key { get; set; }

        [StringLength(128)]
        public string Reference { get; set; }

        public ProcessingExceptionType? ProcessingExceptionType { get; set; }

        public string ProcessingExceptionReason { get; set; }

        public string ProcessingExceptionDetails { get; set; }

        public string ProcessingExceptionAssociatedImageFilePath { get; set; }

        public DateTime? ProcessingExceptionCreationTime { get; set; }

        public DateTime? DueDate { get; set; }

        public bool HasDueDate { get; set; }

        public QueueItemPriority Priority { get; set; }

        public DateTime? DeferDate { get; set; }

        public DateTime? StartProcessing { get; set; }

        public DateTime? EndProcessing { get; set; }

        public int SecondsInPreviousAttempts { get; set; }

        public long? AncestorId { get; set; }

        public int RetryNumber { get; set; }

        /// <summary>
        /// The item's content as JSON.
        /// </summary>
        public string SpecificData { get; set; }

        public string Output { get; set; }

        public string Progress { get; set; }

        public long? RobotId { get; set; }

        [ForeignKey(nameof(RobotId))]
        public virtual UiRobot Robot { get; set; }

        /// <summary>
        /// Changes with every save, so a client's stale copy can be told apart.
        /// </summary>
        public byte[] RowVersion { get; set; }

        /// <summary>
        /// The exception type's name, empty when the item has none.
        /// </summary>
        [NotMapped]
        public string ExceptionType => ProcessingExceptionType?.ToString() ?? string.Empty;

        public long? CreatorJobId { get; set; }

        public long? ExecutorJobId { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

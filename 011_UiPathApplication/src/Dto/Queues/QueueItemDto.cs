/*
 * A full queue item as returned to clients: its queue, status and review state, content and
 * output, timing, retry lineage and the robot that handled it. It has only get/set properties; the
 * Id comes from EntityDto<long>.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;
using UiPath.Application.Dto;
using UiPath.Core.Users.Dto;

namespace UiPath.Application.Dto.Queues
{
    public class QueueItemDto : EntityDto<long>
    {
        /// <summary>
        /// The Id and the nested object are separate properties, as are ReviewerUserId and
        /// ReviewerUser; nothing here keeps them equal.
        /// </summary>
        public long QueueDefinitionId { get; set; }

        public QueueDefinitionDto QueueDefinition { get; set; }

        public ProcessingExceptionDto ProcessingException { get; set; }

        /// <summary>
        /// SpecificContent and Output are dynamic-property bags, while OutputData and SpecificData
        /// are separate strings beside them.
        /// </summary>
        public QueueItemSpecificContent SpecificContent { get; set; }

        public QueueItemOutput Output { get; set; }

        public string OutputData { get; set; }

        public ProcessingStatus Status { get; set; }

        public ReviewStatus ReviewStatus { get; set; }

        public long? ReviewerUserId { get; set; }

        public SimpleUserDto ReviewerUser { get; set; }

        public Guid Key { get; set; }

        public string Reference { get; set; }

        /// <summary>
        /// Nothing in this class keeps it in step with ProcessingException.Type, so whoever fills
        /// the DTO sets both.
        /// </summary>
        public ProcessingExceptionType? ProcessingExceptionType { get; set; }

        public DateTime? DueDate { get; set; }

        public QueueItemPriority Priority { get; set; }

        public RobotDto Robot { get; set; }

        public DateTime? DeferDate { get; set; }

        public DateTime? StartProcessing { get; set; }

        public DateTime? EndProcessing { get; set; }

        public int SecondsInPreviousAttempts { get; set; }

        /// <summary>
        /// Nullable, so an item with no ancestor leaves it null.
        /// </summary>
        public long? AncestorId { get; set; }

        public int RetryNumber { get; set; }

        public string SpecificData { get; set; }

        public DateTime CreationTime { get; set; }

        public string Progress { get; set; }

        public byte[] RowVersion { get; set; }
    }
}

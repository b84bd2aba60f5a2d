/*
 * A queue item flattened to single values: the reviewer and robot appear only by name, and the
 * exception only by type and reason.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Model;
using UiPath.Core.Model.Queues;

namespace UiPath.Application.Dto.Queues
{
    public class QueueItemReportableDto : EntityDto<long>
    {
        public ProcessingStatus Status { get; set; }

        public ReviewStatus ReviewStatus { get; set; }

        public string ReviewerName { get; set; }

        public string Reference { get; set; }

        public ProcessingExceptionType? ProcessingExceptionType { get; set; }

        public string ProcessingExceptionReason { get; set; }

        public DateTime? DueDate { get; set; }

        public QueueItemPriority Priority { get; set; }

        public string RobotName { get; set; }

        public DateTime? DeferDate { get; set; }

        public DateTime? StartProcessing { get; set; }

        public DateTime? EndProcessing { get; set; }

        public int SecondsInPreviousAttempts { get; set; }

        public int RetryNumber { get; set; }

        public string SpecificData { get; set; }

        /// <summary>
        /// A string here, unlike the QueueItemOutput bag on QueueItemDto, so the output must be
        /// turned into text before it is set.
        /// </summary>
        public string Output { get; set; }

        public DateTime CreationTime { get; set; }

        public long QueueDefinitionId { get; set; }
    }
}

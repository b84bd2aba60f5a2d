/*
 * A queue's processing summary: its definition's settings copied flat under
 * QueueDefinition-prefixed names, pending and in-progress counts, outcome counts with their times,
 * averages, and the last processing time.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Dto.Queues
{
    public class QueueProcessingStatus : EntityDto<long>
    {
        public string QueueDefinitionName { get; set; }

        public string QueueDefinitionDescription { get; set; }

        public bool QueueDefinitionAcceptAutomaticallyRetry { get; set; }

        public int QueueDefinitionMaxNumberOfRetries { get; set; }

        public bool QueueDefinitionEnforceUniqueReference { get; set; }

        public int ItemsToProcess { get; set; }

        public int ItemsInProgress { get; set; }

        public long QueueDefinitionId { get; set; }

        /// <summary>
        /// AverageExecutionSeconds and ProcessingMeanTime are plain stored values; nothing here
        /// derives them from the totals.
        /// </summary>
        public decimal AverageExecutionSeconds { get; set; }

        public int SuccessfulTransactionsNo { get; set; }

        public int ApplicationExceptionsNo { get; set; }

        public int BusinessExceptionsNo { get; set; }

        public decimal SuccessfulTransactionsSeconds { get; set; }

        public decimal ApplicationExceptionsProcessingTime { get; set; }

        public decimal BusinessExceptionsProcessingTime { get; set; }

        public decimal SuccessfulTransactionsProcessingTime { get; set; }

        public decimal ProcessingMeanTime { get; set; }

        public decimal ApplicationExceptionsSeconds { get; set; }

        public decimal BusinessExceptionsSeconds { get; set; }

        /// <summary>
        /// Decimal here but int on QueueProcessingRecordDto, so copying this value into the record
        /// needs an explicit cast.
        /// </summary>
        public decimal TotalNumberOfTransactions { get; set; }

        public DateTime? LastProcessed { get; set; }
    }
}

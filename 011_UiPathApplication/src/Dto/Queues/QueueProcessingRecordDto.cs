/*
 * One aggregated snapshot of a queue at ProcessingTime for the unit in ReportType: counts of
 * remaining, in-progress, failed, successful and retried items, with a time total for each
 * outcome.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Model.Queues;

namespace UiPath.Application.Dto.Queues
{
    public class QueueProcessingRecordDto : EntityDto<long>
    {
        public long QueueDefinitionId { get; set; }

        public DateTime ProcessingTime { get; set; }

        public ReportingUnit ReportType { get; set; }

        public int NumberOfRemainingTransactions { get; set; }

        public int NumberOfInProgressTransactions { get; set; }

        public int NumberOfApplicationExceptions { get; set; }

        public int NumberOfBusinessExceptions { get; set; }

        public int NumberOfSuccessfulTransactions { get; set; }

        public int NumberOfRetriedItems { get; set; }

        /// <summary>
        /// Stored on its own; nothing here computes it from the other counts.
        /// </summary>
        public int TotalNumberOfTransactions { get; set; }

        public int TenantId { get; set; }

        /// <summary>
        /// Decimal times whose unit this class does not fix.
        /// </summary>
        public decimal ApplicationExceptionsProcessingTime { get; set; }

        public decimal BusinessExceptionsProcessingTime { get; set; }

        public decimal SuccessfulTransactionsProcessingTime { get; set; }
    }
}

/*
 * Stores precomputed statistics for a queue, one row per queue, ReportingUnit and ProcessingTime.
 * It has columns for the transaction counts by outcome and decimal processing times for successes
 * and each exception kind.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace UiPath.Core.Model.Queues
{
    /// <summary>
    /// One row of a queue report: the counts and average processing times of a queue in one time
    /// bucket (or overall, for the Biweekly report type).
    /// </summary>
    [Table("QueueProcessingRecords")]
    public class UiQueueProcessingRecord : FullAuditedEntity<long>, IMustHaveTenant, IMustHaveOrganizationUnit
    {
        public long QueueDefinitionId { get; set; }

        public DateTime ProcessingTime { get; set; }

        /// <summary>
        /// Names the bucket size that ProcessingTime starts.
        /// </summary>
        public ReportingUnit ReportType { get; set; }

        public int NumberOfRemainingTransactions { get; set; }

        public int NumberOfInProgressTransactions { get; set; }

        public int NumberOfApplicationExceptions { get; set; }

        public int NumberOfBusinessExceptions { get; set; }

        public int NumberOfSuccessfulTransactions { get; set; }

        public int NumberOfRetriedItems { get; set; }

        /// <summary>
        /// Kept in its own column; nothing in this class keeps it equal to the sum of the other
        /// counts.
        /// </summary>
        public int TotalNumberOfTransactions { get; set; }

        /// <summary>
        /// Named UiQueueMetadata but keyed by QueueDefinitionId.
        /// </summary>
        [ForeignKey(nameof(QueueDefinitionId))]
        public virtual UiQueueDefinition UiQueueMetadata { get; set; }

        /// <summary>
        /// The processing times are stored as decimals, apart from the counts they belong to.
        /// </summary>
        public decimal ApplicationExceptionsProcessingTime { get; set; }

        public decimal BusinessExceptionsProcessingTime { get; set; }

        public decimal SuccessfulTransactionsProcessingTime { get; set; }

        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}

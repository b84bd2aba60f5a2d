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
        public virtual long QueueDefinitionId { get; set; }

        public virtual DateTime ProcessingTime { get; set; }

        public virtual ReportingUnit ReportType { get; set; }

        public virtual int NumberOfRemainingTransactions { get; set; }

        public virtual int NumberOfInProgressTransactions { get; set; }

        public virtual int NumberOfApplicationExceptions { get; set; }

        public virtual int NumberOfBusinessExceptions { get; set; }

        public virtual int NumberOfSuccessfulTransactions { get; set; }

        public virtual int NumberOfRetriedItems { get; set; }

        public virtual decimal ApplicationExceptionsProcessingTime { get; set; }

        public virtual decimal BusinessExceptionsProcessingTime { get; set; }

        public virtual decimal SuccessfulTransactionsProcessingTime { get; set; }

        public virtual int TenantId { get; set; }

        public virtual long OrganizationUnitId { get; set; }
    }
}

/*
 * Builds queue statistics rows in QueueProcessingRecords by running raw T-SQL against the EF
 * context's database. Minute, hour and day reports share ExecuteSqlReportCommand. It splits a time
 * window ending now into fixed buckets and, for each bucket and each non-deleted queue definition,
 * aggregates the items whose processing started in that bucket. CalculateAllReports instead writes
 * one Biweekly row per queue covering every item. Both scripts insert the new rows as
 * soft-deleted, then in the same transaction delete the visible rows of that report type and
 * un-delete the new ones, so each run replaces the previous set of its type. Processing times are
 * averages in seconds.
 */
using System;
using System.Threading.Tasks;
using Abp.EntityFramework;
using Abp.Timing;
using UiPath.Core.Extensions;
using UiPath.Core.Interfaces.Repositories;
using UiPath.Core.Model.Queues;

namespace UiPath.EntityFramework.Repositories
{
    public class QueueProcessingRecordsRepository : UiPathRepositoryBase<UiQueueProcessingRecord>, IQueueProcessingRecordsRepository
    {
        /// <summary>
        /// Elapsed processing time of one queue item in seconds, with a fractional part: the
        /// milliseconds between StartProcessing and EndProcessing divided by 1000, so 10:00:00.000
        /// to 10:00:02.500 gives 2500 / 1000 = 2.5. Casting to DECIMAL before dividing keeps the
        /// fraction that integer division would drop. When either column is NULL the expression is
        /// NULL, and the surrounding AVG ignores that item.
        /// </summary>
        private const string AverageTimeExpression =
            "(CAST(DATEDIFF(MILLISECOND,QueueItems.StartProcessing, QueueItems.EndProcessing) AS DECIMAL) / 1000)";

        public QueueProcessingRecordsRepository(IDbContextProvider<UiPathDbContext> dbContextProvider) : base(
            dbContextProvider)
        {
        }

        /// <summary>
        /// Minute buckets over the hour ending at Clock.Now; each run replaces all existing Minute
        /// rows with the new set.
        /// </summary>
        public async Task CalculateMinuteReports()
        {
            await ExecuteSqlReportCommand(Clock.Now.AddHours(-1), Clock.Now, ReportingUnit.Minute);
        }

        /// <summary>
        /// Hour buckets over the day ending at Clock.Now, replacing all existing Hour rows.
        /// </summary>
        public async Task CalculateHourReports()
        {
            await ExecuteSqlReportCommand(Clock.Now.AddDays(-1), Clock.Now, ReportingUnit.Hour);
        }

        /// <summary>
        /// Day buckets from one month back (by AddMonths, so 28 to 31 days) up to Clock.Now,
        /// replacing all existing Day rows.
        /// </summary>
        public async Task CalculateDaysReports()
        {
            await ExecuteSqlReportCommand(Clock.Now.AddMonths(-1), Clock.Now, ReportingUnit.Day);
        }

        /// <summary>
        /// Writes one Biweekly row per non-deleted queue definition, aggregated over all of that
        /// queue's items with no time filter, and replaces the previous Biweekly rows. Unlike the
        /// bucketed reports, it also fills the remaining and in-progress counts from items whose
        /// status is currently New or InProgress.
        /// </summary>
        public async Task CalculateAllReports()
        {
            // OUTER APPLY gives queues with no items a row too; their NULL aggregates become 0
            // through COALESCE, and ProcessingTime falls back to GETUTCDATE() when no item has a
            // StartProcessing. Failed or Abandoned items count as application exceptions when
            // ProcessingExceptionType is 0 and as business exceptions when it is 1.
            // COUNT(AncestorId) counts items with a non-null AncestorId as retried. The UPDATE
            // un-deletes every row of this type with IsDeleted = 1, not only the ones just
            // inserted. On error, CATCH rolls back, keeping the old rows, and re-raises the
            // message with its severity, which surfaces to the caller as an exception.
            var command = $@"
                BEGIN TRY
                    BEGIN TRAN;
                    SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                    INSERT INTO QueueProcessingRecords
                        ([QueueDefinitionId]
                        ,[ProcessingTime]
                        ,[ReportType]
                        ,[NumberOfRemainingTransactions]
                        ,[NumberOfInProgressTransactions]
                        ,[NumberOfApplicationExceptions]
                        ,[NumberOfBusinessExceptions]
                        ,[NumberOfSuccessfulTransactions]
                        ,[NumberOfRetriedItems]
                        ,[ApplicationExceptionsProcessingTime]
                        ,[BusinessExceptionsProcessingTime]
                        ,[SuccessfulTransactionsProcessingTime]
                        ,[TenantId]
                        ,[IsDeleted]
                        ,[DeleterUserId]
                        ,[DeletionTime]
                        ,[LastModificationTime]
                        ,[LastModifierUserId]
                        ,[CreationTime]
                        ,[CreatorUserId]
                        ,[OrganizationUnitId])
                    SELECT 
                        [QueueDefinitions].[Id]
                        ,COALESCE(LastProcessed, GETUTCDATE())
                        ,{(int) ReportingUnit.Biweekly}
                        ,COALESCE([NumberOfRemainingItems],0)
                        ,COALESCE([NumberOfInProgressItems],0)
                        ,COALESCE([NumberOfApplicationExceptions],0)
                        ,COALESCE([NumberOfBusinessExceptions],0)
                        ,COALESCE([NumberOfSuccessfulTransactions],0)
                        ,COALESCE([NumberOfRetriedItems],0)
                        ,COALESCE([ApplicationExceptionsProcessingTime],0)
                        ,COALESCE([BusinessExceptionsProcessingTime],0)
                        ,COALESCE([SuccessfulTransactionsProcessingTime],0)
                        ,[TenantId]
                        ,1
                        ,null as DeleterUserId
    		            ,null as DeletionTime 
    		            ,null as LastModificationTime
    		            ,null as LastModifierUserId
    		            ,GETUTCDATE() as CreationTime 
    		            ,null as CreatorUserId
                        ,[OrganizationUnitId] 
                
                    FROM QueueDefinitions
                    OUTER APPLY (
	                    SELECT 
                        MAX(StartProcessing) AS LastProcessed
	                    ,COUNT(CASE WHEN Status = {(int) QueueItemStatus.New} then 1 ELSE NULL END) AS NumberOfRemainingItems
	                    ,COUNT(CASE WHEN Status = {(int) QueueItemStatus.InProgress} then 1 ELSE NULL END) AS NumberOfInProgressItems
	                    ,COUNT(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 0 THEN 1 ELSE NULL END) AS NumberOfApplicationExceptions
	                    ,AVG(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 0 THEN {AverageTimeExpression} ELSE NULL END) AS ApplicationExceptionsProcessingTime
	                    ,COUNT(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 1 THEN 1 ELSE NULL END) AS NumberOfBusinessExceptions
	                    ,AVG(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 1 THEN {AverageTimeExpression} ELSE NULL END) AS BusinessExceptionsProcessingTime
	                    ,COUNT(CASE WHEN Status = {(int) QueueItemStatus.Successful} THEN 1 ELSE NULL END) AS NumberOfSuccessfulTransactions
	                    ,AVG(CASE WHEN Status = {(int) QueueItemStatus.Successful} then {AverageTimeExpression} ELSE NULL END) AS SuccessfulTransactionsProcessingTime
	                    ,COUNT(AncestorId) AS NumberOfRetriedItems
	
	                    FROM QueueItems
	                    WHERE QueueDefinitionId = QueueDefinitions.Id
                    ) r
                    WHERE QueueDefinitions.IsDeleted = 0

                    SET TRANSACTION ISOLATION LEVEL SERIALIZABLE; -- Avoid deadlocks in case of lock escalation when reports are run in parallel 
                    -- By default all reads are READ UNCOMMITTED, so we need to protect Orchestrator from dirty reads
                    DELETE FROM QueueProcessingRecords WHERE IsDeleted = 0 AND ReportType = {(int) ReportingUnit.Biweekly}
                    UPDATE QueueProcessingRecords
                    SET IsDeleted = 0
                    WHERE IsDeleted = 1 AND ReportType = {(int) ReportingUnit.Biweekly}
                COMMIT TRAN;
                END TRY
                BEGIN CATCH
    	            IF (@@TRANCOUNT > 0)
    		            ROLLBACK TRAN
    
    	            DECLARE @ErrMsg nvarchar(4000), @ErrSeverity int
    	            SELECT @ErrMsg = ERROR_MESSAGE(),
                    @ErrSeverity = ERROR_SEVERITY()
    
    	            RAISERROR(@ErrMsg, @ErrSeverity, 1)
                END CATCH
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                ";
            // The whole script goes as one batch; the awaited task completes once the transaction
            // has committed or the re-raised error has come back.
            await Context.Database.ExecuteSqlCommandAsync(command);
        }

        /// <summary>
        /// Shared path for the bucketed report types. start and end are formatted with ToSqlString
        /// and passed, together with the enum name of reportingUnit, to dbo.ufnTruncDate. The same
        /// enum name is used as the DATEADD datepart, so only units whose names are valid T-SQL
        /// dateparts (Minute, Hour and Day here) can work in this script.
        /// </summary>
        private async Task ExecuteSqlReportCommand(DateTime start, DateTime end, ReportingUnit reportingUnit)
        {
            // Biweekly rows have no time buckets and come only from CalculateAllReports, so that
            // unit is rejected before any SQL is built.
            if (reportingUnit == ReportingUnit.Biweekly)
            {
                throw new ArgumentException(nameof(reportingUnit));
            }

            // GetDates is a recursive CTE that lists bucket start times: it begins at @startTime
            // and adds one unit while the next start is still earlier than one second before
            // @endTime. For Minute with @startTime 10:00 and @endTime 11:00, it yields 10:00
            // through 10:59, which is 60 buckets; 11:00 is excluded because it is not before
            // 10:59:59. Each bucket is cross joined with every non-deleted queue, and OUTER APPLY
            // aggregates items with StartProcessing in [bucket, bucket + 1 unit), so an empty
            // bucket still gets a zero row. Remaining and in-progress counts are stored as -1.
            // MAXRECURSION 0 lifts the default limit of 100 recursion levels, which a window of
            // more than 101 buckets would otherwise exceed.
            var command = $@"
                DECLARE @startTime datetime = dbo.ufnTruncDate('{start.ToSqlString()}', '{reportingUnit}')
                DECLARE @endTime datetime = dbo.ufnTruncDate('{end.ToSqlString()}', '{reportingUnit}')
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                BEGIN TRY
                    BEGIN TRAN;

                    ;WITH GetDates AS  
                    (  
                    SELECT @startTime as StartTime
                    UNION ALL  
                    SELECT DATEADD({reportingUnit}, 1, StartTime) from GetDates  
                    WHERE DATEADD({reportingUnit}, 1, StartTime) < DATEADD(SECOND,-1,@endTime)
                    )

                    INSERT INTO QueueProcessingRecords
                        ([QueueDefinitionId]
                        ,[ProcessingTime]
                        ,[ReportType]
                        ,[NumberOfRemainingTransactions]
                        ,[NumberOfInProgressTransactions]
                        ,[NumberOfApplicationExceptions]
                        ,[NumberOfBusinessExceptions]
                        ,[NumberOfSuccessfulTransactions]
                        ,[NumberOfRetriedItems]
                        ,[ApplicationExceptionsProcessingTime]
                        ,[BusinessExceptionsProcessingTime]
                        ,[SuccessfulTransactionsProcessingTime]
                        ,[TenantId]
                        ,[IsDeleted]
                        ,[DeleterUserId]
                        ,[DeletionTime]
                        ,[LastModificationTime]
                        ,[LastModifierUserId]
                        ,[CreationTime]
                        ,[CreatorUserId]
                        ,[OrganizationUnitId])
                    SELECT 
                        [QueueDefinitions].[Id]
                        ,COALESCE([StartTime], GETUTCDATE())
                        ,{(int) reportingUnit}
                        ,-1 -- We do not support historical count of remaining items: it's very slow
                        ,-1 -- We do not support historical count of in progress items
                        ,COALESCE([NumberOfApplicationExceptions],0)
                        ,COALESCE([NumberOfBusinessExceptions],0)
                        ,COALESCE([NumberOfSuccessfulTransactions],0)
                        ,COALESCE([NumberOfRetriedItems],0)
                        ,COALESCE([ApplicationExceptionsProcessingTime],0)
                        ,COALESCE([BusinessExceptionsProcessingTime],0)
                        ,COALESCE([SuccessfulTransactionsProcessingTime],0)
                        ,[TenantId]
                        ,1
                        ,null as DeleterUserId
    		            ,null as DeletionTime 
    		            ,null as LastModificationTime
    		            ,null as LastModifierUserId
    		            ,GETUTCDATE() as CreationTime 
    		            ,null as CreatorUserId
                        ,[OrganizationUnitId] 
                
                    FROM GetDates CROSS JOIN QueueDefinitions
                    OUTER APPLY (
	                    SELECT 
	                    COUNT(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 0 THEN 1 ELSE NULL END) AS NumberOfApplicationExceptions
	                    ,AVG(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 0 THEN {AverageTimeExpression} ELSE NULL END) AS ApplicationExceptionsProcessingTime
	                    ,COUNT(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 1 THEN 1 ELSE NULL END) AS NumberOfBusinessExceptions
	                    ,AVG(CASE WHEN Status IN ({(int) QueueItemStatus.Failed},{(int) QueueItemStatus.Abandoned}) AND ProcessingExceptionType = 1 THEN {AverageTimeExpression} ELSE NULL END) AS BusinessExceptionsProcessingTime
	                    ,COUNT(CASE WHEN Status = {(int) QueueItemStatus.Successful} THEN 1 ELSE NULL END) AS NumberOfSuccessfulTransactions
	                    ,AVG(CASE WHEN Status = {(int) QueueItemStatus.Successful} then {AverageTimeExpression} ELSE NULL END) AS SuccessfulTransactionsProcessingTime
	                    ,COUNT(AncestorId) AS NumberOfRetriedItems
	
	                    FROM QueueItems
	                    WHERE QueueDefinitionId = QueueDefinitions.Id AND StartProcessing >= GetDates.StartTime AND StartProcessing < DATEADD({reportingUnit},1,GetDates.StartTime)
                    ) r
                    WHERE QueueDefinitions.IsDeleted = 0
                    OPTION (MAXRECURSION 0);

                    SET TRANSACTION ISOLATION LEVEL SERIALIZABLE; -- Avoid deadlocks in case of lock escalation when reports are run in parallel 
                    -- By default all reads are READ UNCOMMITTED, so we need to protect Orchestrator from dirty reads
                    DELETE FROM QueueProcessingRecords WHERE IsDeleted = 0 AND ReportType = {(int) reportingUnit}
                    UPDATE QueueProcessingRecords
                    SET IsDeleted = 0
                    WHERE IsDeleted = 1 AND ReportType = {(int) reportingUnit}
                    COMMIT TRAN;
                END TRY
                BEGIN CATCH
    	            IF (@@TRANCOUNT > 0)
    		            ROLLBACK TRAN
    
    	            DECLARE @ErrMsg nvarchar(4000), @ErrSeverity int
    	            SELECT @ErrMsg = ERROR_MESSAGE(),
                    @ErrSeverity = ERROR_SEVERITY()
    
    	            RAISERROR(@ErrMsg, @ErrSeverity, 1)
                END CATCH
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                ";
            // Nothing is read back; the new rows become visible (IsDeleted = 0) only once the
            // script has committed.
            await Context.Database.ExecuteSqlCommandAsync(command);
        }
    }
}

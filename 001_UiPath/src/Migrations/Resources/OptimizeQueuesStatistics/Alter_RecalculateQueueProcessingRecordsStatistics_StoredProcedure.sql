DELETE FROM QueueProcessingRecords
WHERE QueueDefinitionId = @QueueDefinitionId AND ProcessingTime >= @Date AND ProcessingTime < @MaxDate
INSERT INTO QueueProcessingRecords
    (QueueDefinitionId, ProcessingTime, ReportType, NumberOfRemainingTransactions, NumberOfInProgressTransactions,
     NumberOfApplicationExceptions, NumberOfBusinessExceptions, NumberOfSuccessfulTransactions, NumberOfRetriedItems,
     ApplicationExceptionsProcessingTime, BusinessExceptionsProcessingTime, SuccessfulTransactionsProcessingTime,
     TenantId, OrganizationUnitId, IsDeleted, CreationTime)
SELECT @QueueDefinitionId, @Date, 2, s.NumberOfRemainingTransactions, s.NumberOfInProgressTransactions,
     s.NumberOfApplicationExceptions, s.NumberOfBusinessExceptions, s.NumberOfSuccessfulTransactions, s.NumberOfRetriedItems,
     0, 0, 0, CAST(@TenantId AS INT), q.OrganizationUnitId, 0, GETUTCDATE()
FROM QueueDefinitions q
CROSS APPLY dbo.ufnGetQueueProcessingRecordsStatistics(q.Id, @Date, @MaxDate) s
WHERE q.Id = @QueueDefinitionId

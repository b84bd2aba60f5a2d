IF OBJECT_ID(N'dbo.ufnGetQueueProcessingRecordsStatistics') IS NOT NULL
    EXEC sp_executesql N'DROP FUNCTION dbo.ufnGetQueueProcessingRecordsStatistics'
EXEC sp_executesql N'
CREATE FUNCTION dbo.ufnGetQueueProcessingRecordsStatistics(@QueueDefinitionId BIGINT, @Date DATETIME, @MaxDate DATETIME)
RETURNS TABLE
AS RETURN
    SELECT
        COUNT(CASE WHEN Status = 0 THEN 1 END) AS NumberOfRemainingTransactions,
        COUNT(CASE WHEN Status = 1 THEN 1 END) AS NumberOfInProgressTransactions,
        COUNT(CASE WHEN Status IN (2, 4) AND ProcessingExceptionType = 0 THEN 1 END) AS NumberOfApplicationExceptions,
        COUNT(CASE WHEN Status IN (2, 4) AND ProcessingExceptionType = 1 THEN 1 END) AS NumberOfBusinessExceptions,
        COUNT(CASE WHEN Status = 3 THEN 1 END) AS NumberOfSuccessfulTransactions,
        COUNT(AncestorId) AS NumberOfRetriedItems
    FROM QueueItems
    WHERE QueueDefinitionId = @QueueDefinitionId AND StartProcessing >= @Date AND StartProcessing < @MaxDate'

namespace UiPath.Core.Model.Queues
{
    /// <summary>
    /// Same numbers as <see cref="ProcessingStatus"/>: the statistics SQL counts queue items by them.
    /// </summary>
    public enum QueueItemStatus
    {
        New = 0,
        InProgress = 1,
        Failed = 2,
        Successful = 3,
        Abandoned = 4,
        Retried = 5,
        Deleted = 6
    }

    /// <summary>
    /// The names Minute, Hour and Day are also SQL Server date parts in the statistics SQL.
    /// </summary>
    public enum ReportingUnit
    {
        Minute = 0,
        Hour = 1,
        Day = 2,
        Week = 3,
        Biweekly = 4,
        Total = 5
    }

    /// <summary>
    /// 0 and 1 are the values the statistics SQL counts as application and business exceptions.
    /// </summary>
    public enum ProcessingExceptionType
    {
        ApplicationException = 0,
        BusinessException = 1
    }

    /// <summary>
    /// Items are taken in ascending order, so High comes first.
    /// </summary>
    public enum QueueItemPriority
    {
        High = 0,
        Normal = 1,
        Low = 2
    }
}

namespace UiPath.Core.Model
{
    /// <summary>
    /// The status of a queue item; the values are the numbers the queue SQL compares with.
    /// </summary>
    public enum ProcessingStatus
    {
        New = 0,
        InProgress = 1,
        Failed = 2,
        Successful = 3,
        Abandoned = 4,
        Retried = 5,
        Deleted = 6
    }

    public enum ReviewStatus
    {
        None = 0,
        InReview = 1,
        Verified = 2,
        RejectedForReprocessing = 3
    }
}

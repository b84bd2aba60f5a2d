namespace UiPath.Core.Enums
{
    /// <summary>
    /// What an alert is about.
    /// </summary>
    public enum NotificationComponent
    {
        System = 0,
        Robot = 1,
        QueueItem = 2,
        ProcessSchedule = 3,
        Jobs = 4,
        Process = 5
    }
}

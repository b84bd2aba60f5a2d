namespace UiPath.Core.Interfaces
{
    /// <summary>
    /// A scheduler job key and the cron expression its trigger runs on.
    /// </summary>
    public class KeyCronPair
    {
        public string JobKey { get; set; }

        public string CronExpression { get; set; }
    }
}

using System;

namespace UiPath.Core.BackgroundJobs.Args
{
    /// <summary>
    /// The arguments of the start-process job a schedule triggers.
    /// </summary>
    [Serializable]
    public class ScheduledStartProcessArgs
    {
        public long ScheduleId { get; set; }
    }
}

using System;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    /// <summary>
    /// The job part of a heartbeat.
    /// </summary>
    public class JobStatus
    {
        public Guid JobKey { get; set; }

        public JobState JobState { get; set; }

        public string Info { get; set; }

        public DateTime ReportingTime { get; set; }
    }
}

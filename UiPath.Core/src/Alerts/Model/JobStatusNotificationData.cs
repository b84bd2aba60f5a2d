using System;
using Abp.Notifications;
using UiPath.Core.Enums;

namespace UiPath.Core.Alerts.Model
{
    /// <summary>
    /// The alert for a job that started, faulted or stopped.
    /// </summary>
    [Serializable]
    public class JobStatusNotificationData : NotificationData
    {
        public long RobotId { get; set; }

        public string RobotName { get; set; }

        public long JobId { get; set; }

        public JobState State { get; set; }

        public string ProcessName { get; set; }

        public DateTime ReportingTime { get; set; }

        public string Info { get; set; }
    }
}

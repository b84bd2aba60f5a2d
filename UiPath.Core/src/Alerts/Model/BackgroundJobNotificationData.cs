using System;
using Abp.Notifications;

namespace UiPath.Core.Alerts.Model
{
    /// <summary>
    /// The alert for a background job of a process schedule (such as a misfired trigger).
    /// </summary>
    [Serializable]
    public class BackgroundJobNotificationData : NotificationData
    {
        public string ExternalJobId { get; set; }

        public long ScheduleId { get; set; }

        public string ScheduleName { get; set; }

        public string ReleaseName { get; set; }
    }
}

/*
 * A process's own alert text and severity, with the robot and process names, carried as the
 * notification's data.
 */
using System;
using Abp.Notifications;

namespace UiPath.Core.Alerts.Model
{
    /// <summary>
    /// An alert a process raises itself.
    /// </summary>
    [Serializable]
    public class ProcessNotificationData : NotificationData
    {
        public string Message { get; set; }

        public NotificationSeverity Severity { get; set; }

        public string RobotName { get; set; }

        public string ProcessName { get; set; }
    }
}

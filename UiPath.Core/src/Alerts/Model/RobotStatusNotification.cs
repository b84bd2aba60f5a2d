using System;
using Abp.Notifications;
using UiPath.Core.Enums;

namespace UiPath.Core.Alerts.Model
{
    /// <summary>
    /// The alert for a robot that disconnected or came back.
    /// </summary>
    [Serializable]
    public class RobotStatusNotification : NotificationData
    {
        public long RobotId { get; set; }

        public string RobotName { get; set; }

        public RobotState State { get; set; }

        public DateTime ReportingTime { get; set; }
    }
}

using System;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    /// <summary>
    /// The robot part of a heartbeat.
    /// </summary>
    public class RobotStatus
    {
        public string RobotKey { get; set; }

        public RobotState RobotState { get; set; }

        public DateTime ReportingTime { get; set; }
    }
}

using System;
using System.Collections.Generic;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto.RobotService
{
    /// <summary>
    /// A robot's heartbeat: its state and the state of the job it runs.
    /// </summary>
    public class HeartbeatDto
    {
        public string RobotKey { get; set; }

        public RobotState RobotState { get; set; }

        public JobState JobState { get; set; }

        public string JobKey { get; set; }

        public string Info { get; set; }
    }
}

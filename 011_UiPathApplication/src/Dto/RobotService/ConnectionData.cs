using System;
using System.Collections.Generic;
using UiPath.Application.Dto;

namespace UiPath.Application.Dto.RobotService
{
    /// <summary>
    /// What a connecting robot receives about itself.
    /// </summary>
    public class ConnectionData
    {
        public string RobotKey { get; set; }

        public string Username { get; set; }

        public string RobotName { get; set; }

        public string MachineName { get; set; }

        public ExecutionSettingsValues ExecutionSettings { get; set; }
    }
}

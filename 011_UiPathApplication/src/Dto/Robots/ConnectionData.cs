/*
 * Bundles the robot's key, license key, orchestrator URL, user, robot and machine names, and its
 * execution settings in one object with no logic.
 */
using System;
using System.Collections.Generic;
using UiPath.Core.Settings;

namespace UiPath.Application.Dto.Robots
{
    /// <summary>
    /// What a connecting robot receives about itself.
    /// </summary>
    public class ConnectionData
    {
        public string RobotKey { get; set; }

        public string LicenseKey { get; set; }

        public string OrchestratorUrl { get; set; }

        public string Username { get; set; }

        public string RobotName { get; set; }

        public string MachineName { get; set; }

        public ExecutionSettingsValues ExecutionSettings { get; set; }
    }
}

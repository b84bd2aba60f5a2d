using System;
using System.Collections.Generic;

namespace UiPath.Service.Orchestrator.Models
{
    // ReSharper disable once ClassNeverInstantiated.Global
    // must be public for JSON deserialization
    public class RobotDetails
    {
        public Guid RobotKey { get; set; }

        public string User { get; set; }

        public string RobotName { get; set; }

        public RobotType RobotType { get; set; }

        public Dictionary<string, object> ExecutionSettings { get; set; }

        public bool HasLicense { get; set; }
    }
}

using System;
using System.Collections.Generic;
using UiPath.Core.Enums;

namespace UiPath.Core.Model.Commands
{
    /// <summary>
    /// The server's answer to a robot's heartbeat: who the robot is, whether it holds a licence
    /// and what to do next.
    /// </summary>
    public class RobotCommand
    {
        public string RobotKey { get; set; }

        public string Username { get; set; }

        public string RobotName { get; set; }

        public RobotType RobotType { get; set; }

        public Dictionary<string, object> ExecutionSettings { get; set; }

        public bool HasLicense { get; set; }

        public CommandData Data { get; set; }
    }

    public enum RobotActionType
    {
        StartProcess = 0,
        StopProcess = 1,
        None = 2
    }

    /// <summary>
    /// What the robot is told to do; the robot reads Type first.
    /// </summary>
    public abstract class CommandData
    {
        protected CommandData(RobotActionType type)
        {
            Type = type;
        }

        public RobotActionType Type { get; }

        /// <summary>
        /// The release's key.
        /// </summary>
        public Guid ProcessKey { get; set; }
    }

    public class NoneCommand : CommandData
    {
        public NoneCommand()
            : base(RobotActionType.None)
        {
        }
    }

    public class StartProcessCommand : CommandData
    {
        public StartProcessCommand()
            : base(RobotActionType.StartProcess)
        {
        }

        public string PackageId { get; set; }

        public string PackageVersion { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ProcessName { get; set; }

        public Guid JobKey { get; set; }
    }

    public class StopProcessCommand : CommandData
    {
        public StopProcessCommand()
            : base(RobotActionType.StopProcess)
        {
        }

        public StopStrategy StopStrategy { get; set; }

        public Guid JobKey { get; set; }
    }
}

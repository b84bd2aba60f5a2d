/*
 * Turns a command received for one robot into an internal message. ToIMessage reads the JSON in
 * Data once as a base action to learn its type. It then reads the same text again as the start or
 * stop shape and wraps the result, together with this command, in a MessageWrapperMsg. The three
 * action classes below only describe the JSON shapes being read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UiPath.Models;
using UiPath.Service.Core;
using static UiPath.Service.Messages.Remote;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Orchestrator.Models;
using UiPath.Shared;

namespace UiPath.Service.Orchestrator.Impl
{
    internal class RobotCommand : IRobotCommand
    {
        #region Constructor
        /// <summary>
        /// Defaults apply until the setters run: a new command counts as a Development robot with a
        /// license.
        /// </summary>
        public RobotCommand()
        {
            RobotType = RobotType.Development;
            HasLicense = true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The unique robot key
        /// </summary>
        public Guid RobotKey { get; set; }

        /// <summary>
        /// The user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The name of the robot
        /// </summary>
        public string RobotName { get; set; }

        /// <summary>
        /// The robot type
        /// </summary>
        public RobotType RobotType { get; set; }

        /// <summary>
        /// Specific setting for ExecutionClient
        /// </summary>
        public Dictionary<string, object> ExecutionSettings { get; set; }

        /// <summary>
        /// True when the robot has license
        /// </summary>
        public bool HasLicense { get; set; }

        /// <summary>
        /// The command data
        /// </summary>
        public JObject Data { get; set; }

        #endregion

        #region IMessage Members

        /// <summary>
        /// Translates the command to an IMessage.
        /// </summary>
        public IMessage ToIMessage()
        {
            // No payload means nothing to translate, so callers get null, the same as for a None
            // action.
            if (Data == null)
                return null;

            // Only Type and ProcessKey are read here; the remaining fields are picked up by the
            // second, type-specific parse of the same string.
            var robotAction = JsonParser.DeserializeObject<RobotCommandAction>(Data.ToString());

            switch (robotAction.Type)
            {
                case RobotActionType.None:
                    return null;
                
                case RobotActionType.StartProcess:
                    return ToStartMessage(Data.ToString());
                
                case RobotActionType.StopProcess:
                    return ToStopMessage(Data.ToString());
                
                // Any action type other than None, StartProcess and StopProcess fails with an
                // exception naming the robot key and the type.
                default:
                    throw new Exception((string.Format("Failed to translate command for : {0}, type : {1}", RobotKey,robotAction.Type)));
            }
        }

        #endregion

        private IMessage ToStartMessage(string jsonAction)
        {
            var startAction = JsonParser.DeserializeObject<RobotCommandActionStart>(jsonAction);
            
            // The job id falls back to a fresh Guid when the payload carries an empty JobKey. The
            // project name falls back to PackageId when ProcessName is null or whitespace, e.g.
            // PackageId "Invoices" with no ProcessName yields ProjectName "Invoices". The job is
            // always marked as a Windows target and tied to this command's RobotKey.
            return new NotificationProcessor.MessageWrapperMsg(new StartJobMsg(
                new JobModel
                {
                    Id = (startAction.JobId == Guid.Empty) ? Guid.NewGuid():startAction.JobId,
                    WorkflowFile = new WorkflowFileInfo(startAction.PackageId, startAction.PackageVersion,null),
                    User = startAction.Username,
                    Password = startAction.Password,
                    ProjectName = string.IsNullOrWhiteSpace(startAction.ProcessName) ? startAction.PackageId : startAction.ProcessName,
                    Type = TargetAppType.Windows,
                    ProcessKey = startAction.ProcessKey,
                    RobotId = RobotKey
                }, null), this);
        }
        private IMessage ToStopMessage(string jsonAction)
        {
            var stopAction = JsonParser.DeserializeObject<RobotCommandActionStop>(jsonAction);

            // The job key goes both into the constructor and into Value, so either field
            // identifies the job to cancel.
            return new NotificationProcessor.MessageWrapperMsg(
                new CancelJobMsg(stopAction.JobId, null)
                {
                    Strategy = stopAction.StopStrategy,
                    Value = stopAction.JobId, // same
                    ProcessKey = stopAction.ProcessKey
                }, this);
        }
    }
    
    internal class RobotCommandAction
    {
        public RobotActionType Type { get; set; }
        public Guid ProcessKey { get; set; }
    }

    internal class RobotCommandActionStart : RobotCommandAction
    {
        public string PackageId { get; set; }
        public string PackageVersion { get; set; }

        public string Username { get; set; }
        public string Password { get; set; }

        public string ProcessName { get; set; }

        /// <summary>
        /// Reads the payload field named JobKey into JobId.
        /// </summary>
        [JsonProperty(PropertyName = "JobKey")]
        public Guid JobId { get; set; }
    }

    internal class RobotCommandActionStop : RobotCommandAction
    {
        public StopStrategy StopStrategy { get; set; }

        [JsonProperty(PropertyName = "JobKey")]
        public Guid JobId { get; set; }
    }
}

/*
 * Converts robot and job status into the heartbeat records reported to the server. StateUtils maps
 * executor statuses onto job states and robot states onto session states, throwing
 * InvalidOperationException for any value it does not list. HeartbeatData is filled either from a
 * robot status report or from a single job update. Its robot name and release key are kept out of
 * JSON serialization.
 */
using System;
using Newtonsoft.Json;
using UiPath.Models;
using UiPath.Service.Utils;
using RobotStatus = UiPath.Service.Messages.Robot.RobotStatus;

namespace UiPath.Service.Orchestrator.Models
{
    public static class StateUtils
    {
        public static JobState JobStateFromExecutionStatus(ExecutionStatus execStatus)
        {
            switch (execStatus)
            {
                // Loading and Running both report as Running, so Loading is not sent as a separate
                // state.
                case ExecutionStatus.Pending:
                    return JobState.Pending;
                case ExecutionStatus.Loading:
                case ExecutionStatus.Running:
                    return JobState.Running;
                case ExecutionStatus.Stopping:
                    return JobState.Stopping;
                // The executor ends a finished workflow as Stopped, a cancelled or killed one as Killed.
                case ExecutionStatus.Canceled:
                case ExecutionStatus.Killed:
                    return JobState.Canceled;
                case ExecutionStatus.Faulted:
                    return JobState.Faulted;
                case ExecutionStatus.Successful:
                case ExecutionStatus.Stopped:
                case ExecutionStatus.Completed:
                    return JobState.Successful;
                // Any status not listed above throws rather than mapping to a default state.
                default:
                    throw new InvalidOperationException("FromExecutionStatus - Invalid job state!");
            }
        }

        public static SessionState SessionStateFromRobotStatus(UiPath.Service.Core.RobotState robotState)
        {
            switch (robotState)
            {
                case UiPath.Service.Core.RobotState.Available:
                    return SessionState.Available;
                case UiPath.Service.Core.RobotState.Busy:
                    return SessionState.Busy;
                // Only Available and Busy have a session counterpart; every other robot state
                // throws.
                default:
                    throw new InvalidOperationException("FromRobotStatus - Invalid robot state!");
            }
        }
    }


    // ReSharper disable once ClassNeverInstantiated.Global
    public class HeartbeatData
    {
        #region Public properties

        /// <summary>
        /// The unique robot key
        /// </summary>
        public Guid RobotKey { get; set; }

        /// <summary>
        /// The session state of the robot
        /// </summary>
        public SessionState RobotState { get; set; }

        /// <summary>
        /// The job state of the robot
        /// </summary>
        public JobState JobState { get; set; }

        /// <summary>
        /// Unique job identifier, if no job - Guid.Empty
        /// </summary>
        public Guid JobKey { get; set; }

        /// <summary>
        /// The log message attached to the state
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// The robot name 
        /// </summary>
        [JsonIgnore]
        public string RobotName { get; set; }

        /// <summary>
        /// Release ( process ) key
        /// </summary>
        [JsonIgnore]
        public Guid ReleaseKey { get; set; }

        #endregion

        /// <summary>
        /// Leaves every field at its default, e.g. JobKey as Guid.Empty and Info as null.
        /// </summary>
        public HeartbeatData()
        {
        }

        /// <summary>
        /// Both state conversions can throw for unmapped values, so one unexpected status fails the
        /// whole construction.
        /// </summary>
        public HeartbeatData(RobotStatus sts)
        {
            RobotKey = sts.RobotKey;
            Info = sts.Info;
            JobKey = sts.JobId;
            RobotName = sts.RobotName;
            ReleaseKey = sts.ProcessKey;

            RobotState = StateUtils.SessionStateFromRobotStatus(sts.RobotState);
            JobState = StateUtils.JobStateFromExecutionStatus(sts.JobState);
        }

        /// <summary>
        /// Built from a single job update, so RobotName is never set here.
        /// </summary>
        public HeartbeatData(Guid jobKey, Guid robotKey, Guid processKey, ExecutionStatus executionStatus, string info)
        {
            JobState = StateUtils.JobStateFromExecutionStatus(executionStatus);
            JobKey = jobKey;
            RobotKey = robotKey;
            ReleaseKey = processKey;
            Info = info;
            // The session state follows IsFinalState: Available for a final status, Busy
            // otherwise.
            RobotState = executionStatus.IsFinalState() ? SessionState.Available : SessionState.Busy;
        }
    }
}

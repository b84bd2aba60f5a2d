/*
 * Message types for the dispatcher, grouped in static classes: Executor for messages about
 * executor processes, Remote for client requests about jobs, processes, packages, server
 * connection, settings and licenses, Robot for robot changes and status, and Execution for
 * internal core signals. Request inputs go in as the message value, often with the caller's
 * WindowsIdentity. Types that implement IResponseMessage expose a settable Response, which keeps
 * its default until a handler assigns it and is read by the sender after dispatch. Shutdown and
 * NoRobots implement IMessage directly and create a fresh Guid for every instance.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using UiPath.Core;
using UiPath.Models;
using UiPath.Models.Service;
using UiPath.Service.Core;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Models;

namespace UiPath.Service.Messages
{
    public static class Executor
    {
        public class OpenFileMessage : ClientMessage
        {
            /// <summary>
            /// Passes null to the base constructor, where the other client messages pass the
            /// caller's WindowsIdentity.
            /// </summary>
            public OpenFileMessage(Guid jobId, string fullPath) : base(null)
            {
                this.JobId = jobId;
                this.FullPath = fullPath;
            }

            /// <summary>
            /// Not set by the constructor, so it is IntPtr.Zero until assigned; it is the only
            /// settable member of this message.
            /// </summary>
            public IntPtr FileHandle { get; set; }
            public string FullPath { get; }
            public Guid JobId { get; }
        }

        /// <summary>
        /// Payload of AvailableMsg: a process id and an executor Guid, both fixed at construction
        /// because their setters are private.
        /// </summary>
        public class AvailableMsgParams
        {
            public AvailableMsgParams(int processId, Guid executorId)
            {
                this.ProcessId = processId;
                this.ExecutorId = executorId;
            }

            public int ProcessId { get; private set; }
            public Guid ExecutorId { get; private set; }
        }

        /// <summary>
        /// Carries the executor contract callback next to the params. Response is null until a
        /// handler assigns a JobModel.
        /// </summary>
        public class AvailableMsg : ClientValueMessage<AvailableMsgParams>, IResponseMessage<JobModel>
        {
            public AvailableMsg(AvailableMsgParams messageData, WindowsIdentity identity, IExecutorContractCallback callback) : base(messageData, identity)
            {
                Callback = callback;
            }
            public IExecutorContractCallback Callback { get; private set; }

            public JobModel Response { get; set; }
        }

        public class JobCompletedMsgParams
        {
            /// <summary>
            /// Constructor parameter names differ from the properties: result is stored in
            /// ExecutionResult and message in ExecutionMessage.
            /// </summary>
            public JobCompletedMsgParams(
                Guid executorId,
                ExecutionStatus completedState,
                string result,
                string message)
            {
                this.ExecutorId = executorId;
                this.CompletedState = completedState;
                this.ExecutionResult = result;
                this.ExecutionMessage = message;
            }

            public Guid ExecutorId { get; private set; }
            public ExecutionStatus CompletedState { get; private set; }
            public string ExecutionResult { get; private set; }
            public string ExecutionMessage { get; private set; }
        }

        /// <summary>
        /// A notification only: unlike AvailableMsg and TrackReceivedMsg, it has no Response.
        /// </summary>
        public class JobCompletedMsg : ClientValueMessage<JobCompletedMsgParams>
        {
            public JobCompletedMsg(JobCompletedMsgParams messageData, WindowsIdentity identity) : base(messageData, identity)
            {
            }
        }

        public class TrackReceivedMsgParams
        {
            public TrackReceivedMsgParams(Guid executorId, TrackRecord trackData, string serializedTrackData)
            {
                ExecutorId = executorId;
                TrackData = trackData;
                SerializedTrackData = serializedTrackData;
            }

            public Guid ExecutorId { get; private set; }
            /// <summary>
            /// Unlike ExecutorId and TrackData, this has a public setter, so the serialized text
            /// can be replaced after construction while the parsed record stays as it was.
            /// </summary>
            public string SerializedTrackData { get; set; }
            public TrackRecord TrackData { get; private set; }
        }

        public class TrackReceivedMsg : ClientValueMessage<TrackReceivedMsgParams>, IResponseMessage<bool>
        {
            public TrackReceivedMsg(TrackReceivedMsgParams messageData, WindowsIdentity identity)
                : base(messageData, identity)
            {
            }

            /// <summary>
            /// Defaults to false, so if no handler sets it the sender sees false, the same result
            /// as failure.
            /// </summary>
            public bool Response { get; set; }
        }

        /// <summary>
        /// Not a client message: it takes no identity. The log text is the value, and ExecutorId
        /// records which executor it belongs to.
        /// </summary>
        public class ExecutorLogMsg : ValueMessage<string>
        {
            public ExecutorLogMsg(Guid executorId, string msg) : base(msg)
            {
                ExecutorId = executorId;
            }

            public Guid ExecutorId { get; private set; }
        }
    }

    public static class Remote
    {

        // Jobs
        public class StartJobMsg : ClientValueMessage<JobModel>, IResponseMessage<Guid>
        {
            public StartJobMsg(JobModel messageData, WindowsIdentity identity) : base(messageData, identity)
            {
            }
            /// <summary>
            /// Guid.Empty until a handler assigns it.
            /// </summary>
            public Guid Response
            {
                get;
                set;
            }
            /// <summary>
            /// Null unless assigned, because the constructor does not set it.
            /// </summary>
            public IEnumerable<IRemoteCallback> Callbacks
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Numbering starts at 1, so SoftStop is 1 and Kill is 2; default(StopStrategy) is 0 and
        /// matches neither member.
        /// </summary>
        public enum StopStrategy
        {
            SoftStop = 1,
            Kill
        }

        public class CancelJobMsg : ClientValueMessage<Guid>
        {
            public CancelJobMsg(Guid messageData, WindowsIdentity identity = null) : base(messageData, identity)
            {
                // Defaults to Kill, so a soft stop has to be requested by setting Strategy after
                // construction; the identity argument is optional and defaults to null.
                this.Strategy = StopStrategy.Kill;
            }

            public StopStrategy Strategy { get; set; }

            /// <summary>
            /// Guid.Empty unless assigned; it is separate from the Guid passed in as the message
            /// value.
            /// </summary>
            public Guid ProcessKey { get; set; }
        }

        public class ResumeJobMsg : ClientValueMessage<Guid>
        {
            public ResumeJobMsg(Guid executorId, WindowsIdentity identity) : base(executorId, identity)
            {
            }
        }

        public class QueryJobMsg : ClientValueMessage<Guid>, IResponseMessage<JobStatus>
        {
            /// <summary>
            /// Unlike StartJobMsg, the identity defaults to null here, so callers can leave it out.
            /// </summary>
            public QueryJobMsg(Guid messageData, WindowsIdentity identity = null) : base(messageData, identity)
            {
            }

            public JobStatus Response { get; set; }
        }

        public class ListJobsMsg : ClientMessage, IResponseMessage<IEnumerable<JobModel>>
        {
            public ListJobsMsg(WindowsIdentity identity) : base(identity)
            {
            }

            /// <summary>
            /// Null until a handler assigns the job list.
            /// </summary>
            public IEnumerable<JobModel> Response { get; set; }
        }

        // Processes

        public class GetRemoteProcessesMsg : ClientMessage, IResponseMessage<IEnumerable<PublishedProcess>>
        {
            /// <summary>
            /// Same shape as GetLocalProcessesMsg; only the message type tells a handler which list
            /// is requested.
            /// </summary>
            public GetRemoteProcessesMsg(WindowsIdentity identity) : base(identity)
            {
            }

            public IEnumerable<PublishedProcess> Response { get; set; }
        }

        public class GetLocalProcessesMsg : ClientMessage, IResponseMessage<IEnumerable<PublishedProcess>>
        {
            public GetLocalProcessesMsg(WindowsIdentity identity) : base(identity)
            {
            }

            public IEnumerable<PublishedProcess> Response { get; set; }
        }

        // Nuget 

        public class InstallPackageMsg : ClientValueMessage<WorkflowFileInfo>
        {
            /// <summary>
            /// Accepts any IIdentity. The base receives it through 'as WindowsIdentity', which
            /// gives null for any other kind of identity, while ExecutorIdentity keeps the original
            /// object.
            /// </summary>
            public InstallPackageMsg(WorkflowFileInfo installPackageParams, System.Security.Principal.IIdentity identity) 
                : base(installPackageParams, identity as WindowsIdentity)
            {
                ExecutorIdentity = identity;
            }

            /// <summary>
            /// Null unless assigned after construction.
            /// </summary>
            public IRemoteCallback Callback { get; set; }

            /// <summary>
            /// Not set by the constructor: the WorkflowFileInfo passed in goes only to the base
            /// value, so this stays null unless assigned separately.
            /// </summary>
            public WorkflowFileInfo NugetPackage { get; set; }
            public System.Security.Principal.IIdentity ExecutorIdentity { get; }
        }

        /// <summary>
        /// Carries no identity, unlike InstallPackageMsg.
        /// </summary>
        public class DeletePackageMsg : ValueMessage<WorkflowFileInfo>
        {
            public DeletePackageMsg(WorkflowFileInfo installPackageParams) : base(installPackageParams)
            {
            }
        }
        /// <summary>
        /// Connection to server
        /// </summary>
        public class ConnectToServerMsg : ClientValueMessage<IConnectionInfo>
        {
            public ConnectToServerMsg(IConnectionInfo connectionInfo, WindowsIdentity identity) : base(connectionInfo, identity)
            {
            }
        }

        public class DisconnectFromServerMsg : ClientMessage
        {
            public DisconnectFromServerMsg(WindowsIdentity identity) : base(identity)
            {
            }
        }

        public class GetServiceStateMsg : ClientMessage, IResponseMessage<Models.Service.Models.ServiceState>
        {
            public GetServiceStateMsg(WindowsIdentity identity) : base(identity)
            {
            }

            public Models.Service.Models.ServiceState Response { get; set; }
        }


        // Settings

        /// <summary>
        /// Value message: Get the value of a service setting
        /// </summary>
        public class GetSettingValueMsg : ClientValueMessage<SettingsName>, IResponseMessage<object>
        {

            /// <summary>
            /// Response is typed object, so the caller casts it. For example,
            /// NugetManager.GetNugetServerUrl dispatches one for ServerNugetUrl with a null
            /// identity and casts Response to string.
            /// </summary>
            public GetSettingValueMsg(SettingsName settingName, WindowsIdentity identity) : base(settingName, identity)
            {
            }

            public object Response { get; set; }
        }

        /// <summary>
        /// Value message: Set the value of a service setting
        /// </summary>
        public class SetSettingValueMsg : ClientValueMessage<KeyValuePair<SettingsName, object>>
        {

            /// <summary>
            /// The setting name and its new value travel as one KeyValuePair. The value is object,
            /// and nothing here checks that its type fits the named setting.
            /// </summary>
            public SetSettingValueMsg(KeyValuePair<SettingsName, object> settingKeyValue, WindowsIdentity identity) : base(settingKeyValue, identity)
            {
            }


        }

        public class AcquireServerLicenseMsg : ClientValueMessage<int>
        {
            /// <summary>
            /// The int value is the constructor's autoReleaseProcessId, the same kind of value that
            /// ILicenseManager.RegisterProcForRelease takes.
            /// </summary>
            public AcquireServerLicenseMsg(int autoReleaseProcessId, WindowsIdentity identity)
                : base(autoReleaseProcessId, identity)
            { }
        }

        public class ReleaseServerLicenseMsg : ClientMessage
        {
            /// <summary>
            /// Carries only the caller's identity: no robot key and no process id.
            /// </summary>
            public ReleaseServerLicenseMsg(WindowsIdentity identity) : base(identity)
            {
            }
        }


    }

    public static class Robot
    {
        /// <summary>
        /// UpdateRobotMsg and AddRobotMsg carry the same RobotDetails payload and differ only in
        /// type, so the handler picks the action by message type.
        /// </summary>
        public class UpdateRobotMsg : ValueMessage<Orchestrator.Models.RobotDetails>
        {
            public UpdateRobotMsg(Orchestrator.Models.RobotDetails value) : base(value)
            {
            }
        }
        public class AddRobotMsg : ValueMessage<Orchestrator.Models.RobotDetails>
        {
            public AddRobotMsg(Orchestrator.Models.RobotDetails value) : base(value)
            {
            }
        }
        public class DeleteRobotsMsg : ValueMessage<IEnumerable<Guid>>
        {
            /// <summary>
            /// Takes a sequence of Guids, so one message can name several robots; the type also
            /// allows an empty sequence.
            /// </summary>
            public DeleteRobotsMsg(IEnumerable<Guid> value) : base(value)
            {
            }
        }

        /// <summary>
        /// Settable snapshot that joins a robot's state with job fields and license status. JobId
        /// and ProcessKey are Guid.Empty and the strings are null unless set.
        /// </summary>
        public class RobotStatus
        {
            public Guid RobotKey { get; set; }
            public RobotState RobotState { get; set; }
            public ExecutionStatus JobState { get; set; }
            public Guid JobId { get; set; }
            public Guid ProcessKey { get; set; }
            public string Info { get; set; }
            public string RobotName { get; set; }
            public string UserName { get; set; }
            public bool HasLicense { get; set; }
        }

        public class RobotsStatusMsg : ResponseMessage<IEnumerable<RobotStatus>>
        {
            /// <summary>
            /// Takes no input and no identity; only its Response carries data.
            /// </summary>
            public RobotsStatusMsg() : base()
            {

            }
        }

        public class CheckLicenseForReleaseMsg : ValueMessage<Guid>
        {
            /// <summary>
            /// The value is the robot key, the same key that
            /// ILicenseManager.HasRegisteredProcForRelease takes.
            /// </summary>
            public CheckLicenseForReleaseMsg(Guid robotKey) : base(robotKey)
            {

            }
        }
    }

    // INTERNAL CORE MESSAGES

    public static class Execution
    {
        public class Shutdown : IMessage
        {
            public Shutdown()
            {
                // Makes its own Id because it implements IMessage directly, so each instance gets
                // a new Guid.
                this.Id = Guid.NewGuid();
            }

            public Guid Id { get; private set; }
        }
        public class PrepareJobForExecutionMsg : ValueMessage<JobModel>
        {
            public PrepareJobForExecutionMsg(JobModel messageData) : base(messageData)
            {
            }

            public IEnumerable<IRemoteCallback> Callbacks
            {
                get
                {
                    return _callbacks;
                }
            }

            /// <summary>
            /// Callbacks exposes this list as an IEnumerable, and AddCallback keeps appending to
            /// it, so readers see later additions. Duplicates and null entries are accepted.
            /// </summary>
            readonly List<IRemoteCallback> _callbacks = new List<IRemoteCallback>();
            public void AddCallback(IRemoteCallback newCb)
            {
                _callbacks.Add(newCb);
            }
        }
        public class NoRobots : IMessage
        {
            public NoRobots()
            {
                // Like Shutdown, it has no payload and gets a new Guid for each instance.
                this.Id = Guid.NewGuid();
            }

            public Guid Id { get; private set; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using static UiPath.Service.Messages.Robot;
using static UiPath.Service.Messages.Remote;
using static UiPath.Service.Messages.Execution;

using UiPath.Models;
using UiPath.Core;
using UiPath.Service.Core;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Impl;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Orchestrator.Notifications;

using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Service.Orchestrator
{
    /// <summary>
    /// Orchestrator-side handler. It routes wrapped robot commands, brings local robots in line
    /// with the server's commands, and reports job state through the heartbeat generator.
    /// </summary>
    public class NotificationProcessor : BaseHandlerImpl, IRemoteCallback
    {
        private readonly IMessageDispatcher dispatcher;
        private readonly IOrchestratorClient clientApi;
        private readonly IOrchestratorSettings settings;
        private readonly ILogWriter orchestratorLogger;

        private ISignalRProvider signalRProvider;
        private HeartbeatGenerator heartbeatGenerator;

        public NotificationProcessor(
            IMessageDispatcher dispatcher,
            ILogWriter logger,
            IOrchestratorSettings settings,
            IOrchestratorClient clientApi)
        {
            this.dispatcher = dispatcher;
            this.settings = settings;
            this.clientApi = clientApi;
            this.orchestratorLogger = logger;
        }

        public async Task Init(IEnumerable<RobotDetails> robotMappings)
        {
            // Init may run only once. Both fields are set only here.
            if (this.heartbeatGenerator != null || this.signalRProvider != null)
            {
                throw new InvalidOperationException("Notification processor already initiated!");
            }

            // first register our self
            this.dispatcher.RegisterHandler(this);

            // create signalR provider
            this.signalRProvider = SignalRFactory.GetSignalRProvider(this.dispatcher,
                this.clientApi.VersionManager,
                this.settings,
                robotMappings);

            // create the monitoring service
            this.heartbeatGenerator = new HeartbeatGenerator(this.dispatcher, this.clientApi);

            // Both services are initialized before any robot is added below.
            await this.signalRProvider.InitAsync();

            await this.heartbeatGenerator.Init();

            foreach (var robotMapping in robotMappings)
            {
                // A robot that fails to add is logged, and the remaining mappings are still added.
                try
                {
                    var msg = new AddRobotMsg(robotMapping);

                    await this.dispatcher.DispatchMessage(msg);
                }
                catch (Exception e)
                {
                    // this is fine to not break
                    Trace.TraceWarning(e.ToString());
                }
            }

            // signal a first check of command for early exits
            this.heartbeatGenerator.SignalStatusUpdate();
        }

        public async Task Shutdown()
        {
            try
            {
                // Removed first so no new messages reach this handler while the services shut
                // down.
                this.dispatcher.RemoveHandler(this);

                await Task.WhenAll(
                    this.heartbeatGenerator.Shutdown(),
                    this.signalRProvider.ShutdownAsync()
                );
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());

                // The fields are cleared only when shutdown throws.
                this.heartbeatGenerator = null;
                this.signalRProvider = null;
            }
        }

        private async Task HandleStartMessage(StartJobMsg startJobMsg, IRobotCommand command, CancellationToken ct)
        {
            var jobModel = startJobMsg.Value;

            var queryMsg = new QueryJobMsg(jobModel.Id);

            // act like UI : check if this job had just aborted with success and ignore if that is the case
            await this.dispatcher.DispatchMessage(queryMsg);

            // Only a job that has not started is started. A Completed job is ignored, and any
            // other state is reported back as it is.
            if (queryMsg.Response.ExecutionStatus == ExecutionStatus.NotStarted)
            {
                try
                {
                    var prepareJobForExecMsg = new PrepareJobForExecutionMsg(jobModel);

                    // Prepare must come before start: handlers of the prepare message, including
                    // OnPrepareJobForExecution here, add the callbacks that are copied onto the
                    // start message.
                    await this.dispatcher.DispatchMessage(prepareJobForExecMsg);

                    // add the callback processor from the dispatcher
                    startJobMsg.Callbacks = prepareJobForExecMsg.Callbacks;

                    await this.dispatcher.DispatchMessage(startJobMsg);
                }
                catch (Exception e)
                {
                    Trace.TraceError(string.Format("NotificationProcessor : failed to start job {0}, process {1}, error {2}",
                        startJobMsg.Value.Id, startJobMsg.Value.ProjectName, e.ToString()));

                    // A failure in either prepare or start is reported as Faulted, with the
                    // exception message.
                    this.heartbeatGenerator.UpdateJobState(jobModel.Id,
                            jobModel.ProcessKey,
                            new JobStatus
                            {
                                ExecutionStatus = ExecutionStatus.Faulted,
                                ExecutingRobotId = jobModel.RobotId,
                                AdditionalInfo = e.Message
                            });
                }
            }
            else if (queryMsg.Response.ExecutionStatus != ExecutionStatus.Completed)
            {
                this.heartbeatGenerator.UpdateJobState(jobModel.Id, jobModel.ProcessKey, queryMsg.Response);
            }
        }

        private async Task HandleStopMessage(CancelJobMsg cancelJobMsg, IRobotCommand command, CancellationToken ct)
        {
            // resolve the job key from the robot status when it is not provided
            JobStatus jobStatus = null;

            // Guid.Empty means no job key was given. It is looked up by robot key and process key,
            // and only the first match is used.
            if (cancelJobMsg.Value == Guid.Empty)
            {
                var robotDetails = new RobotsStatusMsg();

                await this.dispatcher.DispatchMessage(robotDetails);

                var robotStatus = robotDetails.Response.Where(rs =>
                    (rs.RobotKey == command.RobotKey) &&
                    (rs.ProcessKey == cancelJobMsg.ProcessKey)).FirstOrDefault();

                var jobKey = robotStatus?.JobId ?? Guid.Empty;

                if (jobKey == Guid.Empty)
                {
                    // trying stopping a non-existing job robot, this is happening with every global stop when all robots
                    // are stopped with success so we need to diferentiate them from canceling retriggered chained jobs
                    return;
                }

                cancelJobMsg.Value = jobKey;
            }

            try
            {
                await this.dispatcher.DispatchMessage(cancelJobMsg);
            }
            catch (Exception)
            {
                // If the cancel fails, the job's current state is reported instead. A job still
                // NotStarted is reported as Faulted.
                var queryJobMsg = new QueryJobMsg(cancelJobMsg.Value);

                await this.dispatcher.DispatchMessage(queryJobMsg);

                jobStatus = queryJobMsg.Response;
                jobStatus.ExecutingRobotId = command.RobotKey;

                if (jobStatus.ExecutionStatus == ExecutionStatus.NotStarted)
                {
                    jobStatus.ExecutionStatus = ExecutionStatus.Faulted;
                }

                this.heartbeatGenerator.UpdateJobState(cancelJobMsg.Value, cancelJobMsg.ProcessKey, jobStatus);
            }
        }

        private Task OnPrepareJobForExecution(IMessage message, CancellationToken ct)
        {
            var msg = (PrepareJobForExecutionMsg)message;

            var jobModel = msg.Value;

            // The callback is registered even for child workflows; only the URL setup is skipped
            // for them.
            msg.AddCallback(this);

            if (jobModel.IsChildWorkflow)
            {
                // nothing to do for callbacks
                return Task.FromResult(0);
            }

            // setup default client urls
            if (jobModel.Extension == null)
            {
                jobModel.Extension = new Dictionary<String, Object>();
            }

            // Existing entries with these keys are overwritten.
            jobModel.Extension["ConfigurationSvcUrl"] = this.settings.ConfigurationUrl;
            jobModel.Extension["QueuesSvcUrl"] = this.settings.QueuesUrl;
            jobModel.Extension["MonitoringSvcUrl"] = this.settings.MonitoringUrl;

            return Task.FromResult(0);
        }

        private Task OnMessageWrapper(IMessage msg, CancellationToken ct)
        {
            var msgWrapper = (MessageWrapperMsg)msg;

            if (msgWrapper.Value is StartJobMsg)
            {
                return HandleStartMessage(msgWrapper.Value as StartJobMsg, msgWrapper.Command, ct);
            }

            if (msgWrapper.Value is CancelJobMsg)
            {
                return HandleStopMessage(msgWrapper.Value as CancelJobMsg, msgWrapper.Command, ct);
            }

            // default action
            return this.dispatcher.DispatchMessage(msgWrapper.Value);
        }

        private Task OnRetrieveCommands(IMessage msg, CancellationToken ct)
        {
            // to preserve message exchange behavior, we will complete the heartbeat cycle before acting
            // on the commands retrieved from the server
            // this is used in case of complete comm failure since this will delay the OnProcessCommand message
            // to be called and wont trigger the behaviour of precessing commands again below
            this.heartbeatGenerator.SignalStatusUpdate();

            return Task.FromResult(0);
        }

        private async Task OnProcessCommands(IMessage msg, CancellationToken ct)
        {
            var msgCommands = (ProcessCommandsMsg)msg;

            var commands = msgCommands.Value;

            // reconciliate the existing mappings
            var newRobotDetails = commands?.Select(cmd => new RobotDetails
            {
                RobotKey = cmd.RobotKey,
                RobotName = cmd.RobotName,
                User = cmd.UserName,
                RobotType = cmd.RobotType,
                ExecutionSettings = cmd.ExecutionSettings,
                HasLicense = cmd.HasLicense
            });

            // Mappings are reconciled before commands run, so commands target robots that exist.
            await this.ReconciliateMappings(newRobotDetails, ct);

            // process available commands
            if (commands == null || commands.Count() == 0)
            {
                // check if there are mappings without a robot
                await this.CheckNoRobots();
            }
            else
            {
                foreach (var cmd in commands)
                {
                    var robotMsg = cmd.ToIMessage();

                    if (robotMsg != null)
                    {
                        // Not awaited: the loop does not wait for one command to finish before
                        // dispatching the next.
                        this.dispatcher.DispatchMessage(robotMsg);
                    }
                }
            }
        }

        private async Task ReconciliateMappings(IEnumerable<RobotDetails> newRobotDetails, CancellationToken ct)
        {
            // cleanup all the robots that are no longer mapped
            var getRobotsMsg = new RobotsStatusMsg();

            await this.dispatcher.DispatchMessage(getRobotsMsg);

            var currentRobotDetails = getRobotsMsg.Response;

            // check if maybe we finished all the work, no more mappings
            if ((currentRobotDetails != null) && (currentRobotDetails.Count() > 0))
            {
                // cleanup robots which no longer have a mapping
                foreach (var rbtSts in currentRobotDetails)
                {
                    // Matched by RobotKey. Only the first mapping with that key is used.
                    var newRobotMapping = newRobotDetails?.FirstOrDefault(mpg => mpg.RobotKey.Equals(rbtSts.RobotKey));

                    // this means the mapping was removed for this robot, or the client process was closed
                    if (newRobotMapping == null)
                    {
                        await DeleteRobot(rbtSts);
                    }
                    else
                    {
                        await UpdateRobot(newRobotMapping);
                    }
                }
            }

            await this.AddNewRobots(newRobotDetails, currentRobotDetails);
        }

        private async Task UpdateRobot(RobotDetails newRbtDetail)
        {
            if (string.IsNullOrWhiteSpace(newRbtDetail.User))
            {
                // Orchestrator bug, seen at least in Studio, where it can retrigger the StartRobotCommand before
                // the StopRobotCommand is retrieved ignoreing the Email field
                return;
            }

            try
            {
                var addRobotMsg = new UpdateRobotMsg(newRbtDetail);

                await this.dispatcher.DispatchMessage(addRobotMsg);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        private async Task DeleteRobot(RobotStatus rbtSts)
        {
            // A robot that is not Available may be running a job, which is killed before deletion.
            // The two steps fail separately, so deletion is still tried if the cancel fails.
            if (rbtSts.RobotState != RobotState.Available)
            {
                // stop processes if running
                try
                {
                    var cancelMsg = new CancelJobMsg(rbtSts.JobId);

                    cancelMsg.Strategy = StopStrategy.Kill;

                    await this.dispatcher.DispatchMessage(cancelMsg);
                }
                catch (Exception e)
                {
                    Trace.TraceWarning(e.ToString());
                }
            }

            // try delete robots
            try
            {
                var delMsg = new DeleteRobotsMsg(new List<Guid>() { rbtSts.RobotKey });

                await this.dispatcher.DispatchMessage(delMsg);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }

        private async Task AddNewRobots(IEnumerable<RobotDetails> newRobotDetails, IEnumerable<RobotStatus> currentRobotDetails)
        {
            // no mapping available
            if (newRobotDetails == null)
            {
                return;
            }

            // add new robots based on the new mappings
            // we need to find ones that are not available
            foreach (var newRbtMap in newRobotDetails)
            {
                // Only robots absent from the current status are added. Present ones were already
                // updated during reconciliation.
                if (currentRobotDetails?.FirstOrDefault(x => x.RobotKey == newRbtMap.RobotKey) == null)
                {
                    try
                    {
                        var addRobotMsg = new AddRobotMsg(newRbtMap);

                        await this.dispatcher.DispatchMessage(addRobotMsg);
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError(e.ToString());
                    }
                }
            }
        }

        private async Task CheckNoRobots()
        {
            var getRobotsMsg = new RobotsStatusMsg();

            await this.dispatcher.DispatchMessage(getRobotsMsg);

            // check if there are robots added or not
            if (getRobotsMsg.Response.Count() > 0)
            {
                return;
            }

            // Sent only when the status list is empty.
            await this.dispatcher.DispatchMessage(new NoRobots());
        }



        #region IRemoteCallback

        public string ClientFriendlyName
        {
            get
            {
                return "OrchestratorCallback";
            }
        }

        /// <summary>
        /// For top level jobs we provide the required updates to the orchestrator
        /// </summary>
        public async void OnJobStatusUpdate(Guid jobKey, Guid releaseKey, bool topLevel, JobStatus jobStatus)
        {
            // async void, so no caller can observe an exception; it has to be caught here.
            try
            {
                if (topLevel)
                {
                    await this.heartbeatGenerator?.UpdateJobState(jobKey, releaseKey, jobStatus);
                }
            }
            catch (Exception e)
            {
                // just log the exception since this should NOT interrupt the workflow exec
                Trace.TraceError(e.ToString());
            }
        }

        public bool OnTrackReceived(Guid jobKey, string trackRecord)
        {
            // for top level : needs to return false to preserve logging to file
            return false;
        }

        public void OnLog(Guid jobKey, Guid robotKey, string logMessage)
        {
            // log to orchestrator the provided messages
            this.orchestratorLogger?.WriteLog(new LogData(logMessage, robotKey));
        }

        public void OnPackagesUpdated()
        {
        }

        #endregion

        #region IMessageHandler impl

        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            // Only these four message types reach this handler.
            routingTable.Add(typeof(MessageWrapperMsg), OnMessageWrapper);
            routingTable.Add(typeof(RetrieveCommandsMsg), OnRetrieveCommands);
            routingTable.Add(typeof(ProcessCommandsMsg), OnProcessCommands);
            routingTable.Add(typeof(PrepareJobForExecutionMsg), OnPrepareJobForExecution);
        }

        #endregion

        #region Internal messaging

        public class MessageWrapperMsg : ValueMessage<IMessage>
        {
            public MessageWrapperMsg(IMessage val, IRobotCommand cmd) : base(val)
            {
                this.Command = cmd;
            }

            public IRobotCommand Command { get; private set; }
        }

        public class RetrieveCommandsMsg : IMessage
        {
            public RetrieveCommandsMsg()
            {
                // Each instance gets a new id, so two retrieve requests never share one.
                this.Id = Guid.NewGuid();
            }

            public Guid Id { get; private set; }
        }

        public class ProcessCommandsMsg : ValueMessage<IEnumerable<IRobotCommand>>
        {
            public ProcessCommandsMsg(IEnumerable<IRobotCommand> cmds) : base(cmds)
            {
            }
        }

        #endregion
    }
}

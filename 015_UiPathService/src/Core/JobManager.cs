/*
 * Runs the lifecycle of jobs on the dispatcher's processing thread. A start message takes a robot
 * (or the parent's robot for a child workflow), checks its licence, installs a package job, merges
 * settings, registers a Job and spawns its executor. Executor reports then move the job from
 * Pending to Running and on to a final state through SetStatus. Each status change reaches
 * OnJobStatusChanged, which records it, pushes it to the job's clients on the thread pool and, on
 * a final state, drops the job; a top-level job then also returns its robot and erases its stored
 * credential. The status map keeps the last status after the job leaves the job map, so queries on
 * ended jobs still answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Service.Licenses;
using UiPath.Service.Properties;
using UiPath.Service.Settings;
using UiPath.Service.Utils;
using static UiPath.Service.Messages.Execution;
using static UiPath.Service.Messages.Executor;
using static UiPath.Service.Messages.Remote;

namespace UiPath.Service.Core
{
    /// <summary>
    /// One job: its definition, the robot and executor running it, the clients to tell, and its
    /// status.
    /// </summary>
    internal class Job : IJob
    {
        /// <summary>
        /// Filled by the constructors of child jobs; nothing in this class removes an entry.
        /// </summary>
        private readonly List<IJob> _children = new List<IJob>();
        private IJobEvents _target;

        public Job(JobModel definition, IRobot robot, Job parent, IEnumerable<IRemoteCallback> callbacks)
        {
            JobDefinition = definition;
            Robot = robot;
            Parent = parent;
            // Copied into a new list, so later changes to the caller's sequence do not change who
            // is notified; a null sequence means no clients.
            Callbacks = callbacks?.ToList() ?? new List<IRemoteCallback>();
            Status = ExecutionStatus.NotStarted;
            // A child registers itself with its parent here.
            parent?._children.Add(this);
        }

        public Guid Id => JobDefinition.Id;
        public JobModel JobDefinition { get; }
        public IJob Parent { get; }
        public IRobot Robot { get; }
        public IEnumerable<IJob> Children => _children;
        public ExecutionStatus Status { get; private set; }
        public IExecutor Executor { get; set; }
        public List<IRemoteCallback> Callbacks { get; }
        public JobStatus CurrentStatus { get; private set; } = new JobStatus { ExecutionStatus = ExecutionStatus.NotStarted };
        public bool StopRequested { get; set; }

        public void SetTargetEventHandler(IJobEvents target) => _target = target;

        public void SetStatus(ExecutionStatus status, string result = null, string info = null)
        {
            Status = status;
            // Each change builds a new JobStatus that carries over only the last execution point.
            // Status objects handed out earlier keep their old values.
            CurrentStatus = new JobStatus
            {
                ExecutionStatus = status,
                CompletedResult = result,
                ExecutionPoint = CurrentStatus.ExecutionPoint,
                ExecutingRobotId = Robot?.Key ?? Guid.Empty,
                AdditionalInfo = info
            };
            // The target is the JobManager, which records the status, notifies clients and handles
            // final states.
            _target?.OnJobStatusChanged(this);
        }

        /// <summary>
        /// Hands the location to the job's clients off the processing thread; true when a client
        /// took it (a debugger holding the execution there).
        /// </summary>
        public async Task<bool> SetExecutionPoint(string trackingData, CancellationToken ct)
        {
            // The status object is updated in place. Because the status map holds this same
            // object, queries see the new point without a status change.
            CurrentStatus.ExecutionPoint = trackingData;
            var callbacks = Callbacks.ToArray();
            // ToList makes every client get called, even after one has returned true; Any then
            // reports whether at least one did. A client that throws faults the returned task.
            return await Task.Run(() => callbacks.Select(cb => cb.OnTrackReceived(Id, trackingData)).ToList().Any(handled => handled), ct);
        }
    }

    internal static class JobExtensions
    {
        /// <summary>
        /// Follows parent links upward; a job with no parent is its own root.
        /// </summary>
        public static IJob GetRootJob(this IJob job)
        {
            while (job.Parent != null)
            {
                job = job.Parent;
            }
            return job;
        }
    }

    /// <summary>
    /// Starts, stops and answers for jobs: takes a robot, checks its licence, spawns an executor and
    /// follows it until the job ends. Runs only on the dispatcher's processing thread.
    /// </summary>
    internal class JobManager : BaseHandlerImpl, IJobCollection, IJobStatusContainer, IJobEvents, IExecutorEvents
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly IRobotProvider _robots;
        private readonly ILicenseManager _licenseManager;
        private readonly IExecutorFactory _executorFactory;
        private readonly ICredentialStore _credentialStore;
        private readonly IRobotReadOnlySettings _settings;
        private readonly IProjectInstaller _projectInstaller;
        /// <summary>
        /// Running jobs, children included. An entry is removed when its job reaches a final
        /// status.
        /// </summary>
        private readonly Dictionary<Guid, Job> _jobs = new Dictionary<Guid, Job>();
        /// <summary>
        /// Last known status per job id. Nothing here removes entries, so ended jobs stay
        /// queryable.
        /// </summary>
        private readonly Dictionary<Guid, JobStatus> _statuses = new Dictionary<Guid, JobStatus>();

        public JobManager(IMessageDispatcher dispatcher, IRobotProvider robots, ILicenseManager licenseManager,
            IExecutorFactory executorFactory, ICredentialStore credentialStore, IRobotReadOnlySettings settings, IProjectInstaller projectInstaller)
        {
            _dispatcher = dispatcher;
            _robots = robots;
            _licenseManager = licenseManager;
            _executorFactory = executorFactory;
            _credentialStore = credentialStore;
            _settings = settings;
            _projectInstaller = projectInstaller;
            dispatcher.RegisterHandler(this);
        }

        public IJob GetJobFromId(Guid jobId) => _jobs.TryGetValue(jobId, out var job) ? job : null;

        /// <summary>
        /// Returns an enumerator over a list copy, so callers can iterate while jobs are added or
        /// removed.
        /// </summary>
        public IEnumerator<IJob> GetTopLevelJobs() => _jobs.Values.Where(j => j.Parent == null).Cast<IJob>().ToList().GetEnumerator();

        public void TrackJobStatus(Guid jobId, JobStatus newStatus) => _statuses[jobId] = newStatus;

        /// <summary>
        /// A job never seen reads as NotStarted.
        /// </summary>
        public JobStatus GetJobStatus(Guid jobId)
            => _statuses.TryGetValue(jobId, out var status) ? status.Clone() : new JobStatus { ExecutionStatus = ExecutionStatus.NotStarted };

        /// <summary>
        /// Turns the job's user and password or credential target into a stored credential, so the
        /// password goes no further.
        /// </summary>
        private Task OnPrepareJob(IMessage message, CancellationToken ct)
        {
            var model = ((PrepareJobForExecutionMsg)message).Value;
            // Without a user the definition passes through unchanged.
            if (!string.IsNullOrEmpty(model.User))
            {
                var identity = new UserIdentity(model.User, model.Password, model.InternalCredentialId, model.CredentialTarget, IntPtr.Zero);
                // The id of the stored credential replaces any id the caller sent, and the
                // top-level job erases it when it ends.
                model.InternalCredentialId = _credentialStore.ValidateAuthentication(identity);
                model.ClearSensitiveData();
            }
            return Task.FromResult(0);
        }

        private async Task OnStartJob(IMessage message, CancellationToken ct)
        {
            var msg = (StartJobMsg)message;
            var model = msg.Value;
            // An empty id leaves the choice to the service; the generated id is the one returned
            // in the response.
            if (model.Id == Guid.Empty)
            {
                model.Id = Guid.NewGuid();
            }
            if (_jobs.ContainsKey(model.Id))
            {
                throw new InvalidOperationException($"Job {model.Id} is already running.");
            }

            // The run-as name is the job's user, else the calling client's Windows account, else
            // the account running the service.
            var identity = new UserIdentity(model.User ?? msg.Identity?.Name ?? Environment.UserName);
            Job parent = null;
            IRobot robot;
            if (model.IsChildWorkflow)
            {
                // A child workflow uses its parent's robot and takes no robot or licence of its
                // own. GetJobFromId only returns Job instances, so the cast holds.
                parent = (Job)GetJobFromId(model.ParentId) ?? throw new InvalidOperationException(Resources.Robot_CantFindJob);
                robot = parent.Robot;
            }
            else
            {
                robot = _robots.TryTake(model.RobotId, identity) ?? throw new InvalidOperationException($"No robot is available for {identity.Name}.");
                // If the licence check fails, the robot goes back to the pool before the error
                // propagates, so it is not left Busy.
                try
                {
                    await _licenseManager.CheckLicense(robot.Key, ct);
                }
                catch
                {
                    _robots.ReturnToPool(robot);
                    throw;
                }
            }

            // A job given as a package (as the server starts them) runs from its installed project.
            if (model.WorkflowFile != null && model.WorkflowFile.IsNugetPackage && model.WorkflowFile.Directory == null)
            {
                try
                {
                    var installed = await _projectInstaller.Install(new InstallProjectCommand(model.WorkflowFile.PackageId, model.WorkflowFile.PackageVersion));
                    model.WorkflowFile = installed.NugetPackage;
                }
                catch
                {
                    // Only a robot taken by this call is returned; a child's robot still belongs
                    // to its parent.
                    if (parent == null)
                        _robots.ReturnToPool(robot);
                    throw;
                }
            }

            // The robot's execution settings, overridden by the job's own.
            var executionSettings = new SettingsDictionary(_settings.GetExecutionSettings());
            executionSettings.MergeWith(model.ExecutionSettings);
            model.ExecutionSettings = executionSettings;
            var job = new Job(model, robot, parent, msg.Callbacks);
            job.SetTargetEventHandler(this);
            // The job is registered before spawning so the executor's first report can find it,
            // since the job id is also the executor id.
            _jobs[job.Id] = job;
            TrackJobStatus(job.Id, job.CurrentStatus);
            try
            {
                var executor = _executorFactory.SpawnNewExecutor(job.Id);
                executor.SetTargetEventHandler(this);
                job.Executor = executor;
                executor.Start(new ExecutionInfo
                {
                    executionType = robot.IsLocalRobot ? ExecutionType.Interactive : ExecutionType.Process,
                    executorIdentity = identity,
                    executionSettings = model.ExecutionSettings
                });
            }
            catch (Exception ex)
            {
                // SetStatus sends the fault through OnJobStatusChanged to the clients, and the
                // exception then goes back to the caller.
                job.SetStatus(ExecutionStatus.Faulted, null, string.Format(Resources.Robot_ExecutorFailedStart, ex.Message));
                throw;
            }
            // The job stays Pending until the executor reports available, which moves it to
            // Running.
            job.SetStatus(ExecutionStatus.Pending);
            Trace.TraceInformation($"Job {job.Id} started for {model.ProjectName ?? model.WorkflowFile?.ToString()}");
            msg.Response = job.Id;
        }

        private Task OnCancelJob(IMessage message, CancellationToken ct)
        {
            var msg = (CancelJobMsg)message;
            var job = (Job)GetJobFromId(msg.Value) ?? throw new InvalidOperationException(Resources.Robot_CantFindJob);
            // StopRequested makes a later executor exit read as Killed rather than Faulted.
            job.StopRequested = true;
            job.SetStatus(ExecutionStatus.Stopping);
            // A job without an executor only changes status.
            job.Executor?.Stop(msg.Strategy);
            return Task.FromResult(0);
        }

        private Task OnQueryJob(IMessage message, CancellationToken ct)
        {
            var msg = (QueryJobMsg)message;
            // An unknown id answers NotStarted.
            msg.Response = GetJobStatus(msg.Value);
            return Task.FromResult(0);
        }

        private Task OnListJobs(IMessage message, CancellationToken ct)
        {
            var jobs = new List<JobModel>();
            var top = GetTopLevelJobs();
            while (top.MoveNext())
            {
                jobs.Add(top.Current.JobDefinition);
            }
            ((ListJobsMsg)message).Response = jobs;
            return Task.FromResult(0);
        }

        private Task OnShutdown(IMessage message, CancellationToken ct)
        {
            // Every job, children included, is marked as stopped and its executor is asked to
            // kill. Jobs stay in the map until their executor exits are reported.
            foreach (var job in _jobs.Values.ToList())
            {
                job.StopRequested = true;
                job.Executor?.Stop(StopStrategy.Kill);
            }
            return Task.FromResult(0);
        }

        public void OnJobStatusChanged(IJob sender)
        {
            var job = (Job)sender;
            var status = job.CurrentStatus;
            TrackJobStatus(job.Id, status);
            // The clients and status are captured now, so the background push sends this status
            // even if another change comes first. A failing client is logged and does not stop the
            // others.
            var callbacks = job.Callbacks.ToArray();
            var model = job.JobDefinition;
            Task.Run(() =>
            {
                foreach (var cb in callbacks)
                {
                    try
                    {
                        cb.OnJobStatusUpdate(job.Id, model.ProcessKey, job.Parent == null, status.Clone());
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning($"{cb.ClientFriendlyName} missed the status of job {job.Id}: {ex.Message}");
                    }
                }
            });

            // Remove returning false keeps a repeated final status from returning the robot or
            // erasing the credential a second time.
            if (status.ExecutionStatus.IsFinalState() && _jobs.Remove(job.Id))
            {
                Trace.TraceInformation($"Job {job.Id} ended: {status.ExecutionStatus} {status.AdditionalInfo}");
                // Only a top-level job returns the robot and erases the stored credential; child
                // jobs use their parent's robot.
                if (job.Parent == null)
                {
                    _robots.ReturnToPool(job.Robot);
                    if (model.InternalCredentialId != Guid.Empty)
                    {
                        _credentialStore.EraseCredential(model.InternalCredentialId);
                    }
                }
            }
        }

        public Task<JobModel> ExecutorAvailable(IExecutor sender, CancellationToken ct)
        {
            var job = (Job)GetJobFromId(sender.Id);
            // An executor with no tracked job, or whose job has already ended, gets null, meaning
            // nothing to run.
            if (job == null || job.Status.IsFinalState())
            {
                return Task.FromResult<JobModel>(null);
            }
            job.SetStatus(ExecutionStatus.Running);
            // The executor gets a clone with sensitive data cleared, so the stored definition is
            // left untouched.
            var model = (JobModel)job.JobDefinition.Clone();
            model.ClearSensitiveData();
            return Task.FromResult(model);
        }

        public Task ExecutorCompleted(IExecutor sender, ExecutionStatus completedStatus, string serializedResponse, string executionMessage, CancellationToken ct)
        {
            var job = (Job)GetJobFromId(sender.Id);
            // A report for a job no longer tracked is ignored.
            job?.SetStatus(completedStatus, serializedResponse, executionMessage);
            return Task.FromResult(0);
        }

        /// <summary>
        /// An executor that goes away before reporting leaves its job killed when a stop was asked
        /// for, faulted otherwise.
        /// </summary>
        public void ExecutorClosed(IExecutor sender, int exitCode, string exitMessage = null)
        {
            var job = (Job)GetJobFromId(sender.Id);
            if (job == null)
            {
                return;
            }
            // This acts only while the job is still tracked. For example, exit code 3 with no stop
            // requested gives Faulted with "The executor exited with code 3 before the job
            // completed."
            job.SetStatus(job.StopRequested ? ExecutionStatus.Killed : ExecutionStatus.Faulted, null,
                exitMessage ?? $"The executor exited with code {exitCode} before the job completed.");
        }

        public void ExecutorLogMessage(IExecutor sender, string logMessage)
        {
            var job = (Job)GetJobFromId(sender.Id);
            if (job == null)
            {
                return;
            }
            // Logs from any job, a child's included, go to the clients of the top job. robotKey is
            // Guid.Empty when the job has no robot.
            var callbacks = job.GetRootJob() is Job root ? root.Callbacks.ToArray() : new IRemoteCallback[0];
            var robotKey = job.Robot?.Key ?? Guid.Empty;
            Task.Run(() =>
            {
                foreach (var cb in callbacks)
                {
                    try
                    {
                        cb.OnLog(job.Id, robotKey, logMessage);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning($"{cb.ClientFriendlyName} missed a log of job {job.Id}: {ex.Message}");
                    }
                }
            });
        }

        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            routingTable.Add(typeof(PrepareJobForExecutionMsg), OnPrepareJob);
            routingTable.Add(typeof(StartJobMsg), OnStartJob);
            routingTable.Add(typeof(CancelJobMsg), OnCancelJob);
            routingTable.Add(typeof(QueryJobMsg), OnQueryJob);
            routingTable.Add(typeof(ListJobsMsg), OnListJobs);
            routingTable.Add(typeof(Shutdown), OnShutdown);
        }
    }
}

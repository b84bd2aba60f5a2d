/*
 * Connects an attended-robot proxy to the agent clients registered in a callback set. It turns
 * proxy events into robot-status, job, package-download and process-list notifications, and serves
 * agent requests to install processes and to start, stop, pause or resume jobs. StartAsync only
 * subscribes to the proxy; RefreshStatus registers a client and calls UpdateAll, which refreshes
 * the session, emits a status and then republishes the process list, possibly auto-installing and
 * auto-starting processes in the background. Snapshots of the last orchestrator info and robot key
 * are kept so that only real changes trigger work, and a set of process keys marks installs in
 * progress.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UiPath.Shared;
using UiPath.Service.Api;
using UiPath.Service.Api.Communication;
using UiPath.Shared.Threading;
using UiPath.Service.Core.Utils;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Robot.Core;
using UiPath.Ipc;
using UiPath.Models;
using UiPath.Shared.Utils;

namespace UiPath.Service.UserHost;

using ISingleThreadedHostedService = UiPath.Robot.Core.ISingleThreadedHostedService;

public sealed class AgentOperations : UiPath.Robot.Core.ISingleThreadedHostedService, UiPath.Service.Api.IAgentOperations
{
    private readonly AttendedServiceProxy _proxy;
    /// <summary>
    /// Registered agent callbacks; every Emit method and the process-list publish go through Invoke
    /// on this set.
    /// </summary>
    private readonly Callbacks<UiPath.Service.Api.IAgentEvents> _agent = new();

    /// <summary>
    /// Last orchestrator info seen; EmitOrchestratorChangeEvents compares against it, and
    /// RefreshStatus resets it when a new client registers.
    /// </summary>
    private OrchestratorInfo _previousOrchestratorInfo;

    /// <summary>
    /// Robot key of the last session seen; setting it to null makes the next IsNewSession return
    /// true whenever a session exists, which enables auto-install and auto-start.
    /// </summary>
    private Guid? _previousRobotKey;

    private readonly IProjectCache _projectCache;

    /// <summary>
    /// Keys of processes being installed by InstallProcess, so that published lists report them as
    /// Installing.
    /// </summary>
    private readonly HashSet<string> _installingProcesses = new();

    public AgentOperations(AttendedServiceProxy attended, IProjectCache projectCache)
    {
        _proxy = attended;
        _projectCache = projectCache;
    }

    /// <summary>
    /// The handlers forward nothing until a client has registered, because each first checks that
    /// the callback set is non-empty.
    /// </summary>
    async Task ISingleThreadedHostedService.StartAsync(CancellationToken cancellationToken)
    {
        _proxy.JobCompleted += status =>
        {
            if (_agent.Any())
            {
                EmitJobCompleted(status);
            }
        };

        _proxy.JobStatusUpdated += status =>
        {
            if (_agent.Any())
            {
                EmitJobStatusChanged(status);
            }
        };

        _proxy.PackageDownloadEvent += args =>
        {
            if (_agent.Any())
            {
                EmitPackageDownloadEvent(args);
            }
        };

        _proxy.OrchestratorInfoChanged += _ =>
        {
            if (_agent.Any())
            {
                // Runs without being awaited, and failures are only traced, so nothing is thrown
                // back into the proxy's event raiser.
                EmitOrchestratorChangeEvents().TraceError();
            }
        };

        _proxy.SessionUpdatedForSignIn += () =>
        {
            if (_agent.Any())
            {
                UpdateAll().TraceError();
            }
        };
    }

    private async Task EmitOrchestratorChangeEvents()
    {
        var prevInfo = _previousOrchestratorInfo;
        var curInfo = _proxy.OrchestratorInfo;
        // The snapshot is replaced before any await, so the next change event compares against
        // this info.
        _previousOrchestratorInfo = curInfo;
        // With an unchanged state, only a drop from success to failure while Connected is
        // reported, e.g. Connected/true then Connected/false emits Error with the failure reason,
        // while Connected/false twice emits nothing.
        if (prevInfo?.State == curInfo.State)
        {
            if (prevInfo?.State == ConnectionState.Connected &&
                prevInfo.LastRequestSucceeded
                && !curInfo.LastRequestSucceeded)
            {
                EmitStatus(RobotStatus.Error, curInfo.LastFailureReason?.GetMessage());
            }
        }
        else
        {
            // On a state change, Connecting is emitted first; UpdateAll then emits the final
            // status after refreshing the session.
            if (AttendedServiceProxyUtils.Connected(curInfo))
            {
                EmitStatus(RobotStatus.Connecting);
            }

            await UpdateAll();
        }
    }

    public async Task RefreshStatus(RefreshStatusParameters parameters)
    {
        _proxy.RegisterClientProcess(parameters.ClientPid);

        // On a successful registration the snapshots are reset, and every current job is replayed
        // as a status change so the client starts with a full picture.
        if (_agent.TryRegister(parameters, out _))
        {
            _previousRobotKey = null;
            _previousOrchestratorInfo = _proxy.OrchestratorInfo;
            foreach (var job in _proxy.Jobs)
            {
                EmitJobStatusChanged(job);
            }
        }

        await UpdateAll(parameters.ForceProcessListUpdate);
    }

    private async Task UpdateAll(bool forceProcessRefresh = false)
    {
        // The session is refreshed first so that IsNewSession reads the updated robot key.
        await UpdateSession();

        var isNewSession = IsNewSession();
        // Forcing refetches the list and allows auto-install; a new session allows auto-install
        // and auto-start, e.g. force=false with a new key gives GetProcesses(false), install on,
        // start on.
        await UpdateProcesses(forceProcessRefresh, forceProcessRefresh || isNewSession, autoStart: isNewSession);
    }

    private async Task UpdateSession()
    {
        try
        {
            await _proxy.BeginOrUpdateSession(withPreFetch: true);
            // Offline takes precedence; otherwise the last request's outcome chooses Connected or
            // Error.
            if (AttendedServiceProxyUtils.Offline(_proxy.OrchestratorInfo))
            {
                EmitStatus(RobotStatus.Offline);
            }
            else if (_proxy.OrchestratorInfo.LastRequestSucceeded)
            {
                EmitStatus(RobotStatus.Connected);
            }
            else
            {
                EmitStatus(RobotStatus.Error);
            }
        }
        catch (Exception ex)
        {
            switch (ex)
            {
                case ServiceNotFoundException:
                    EmitStatus(RobotStatus.NoConnection);
                    break;
                case NoUserSessionException noUser:
                    EmitStatus(RobotStatus.SignedOut, noUser.Message, noUser.ServerErrorCode);
                    break;
                // An invalid-grant error carried inside a RemoteException is reported as Error
                // with the re-sign-in flag set.
                case RemoteException re when re.Is<UiPath.Oidc.InvalidGrantException>():
                    EmitStatus(RobotStatus.Error, ex.Message, reSignInRequired: true);
                    break;
                default:
                    EmitStatus(RobotStatus.Error, ex.Message);
                    break;
            }
        }
    }

    private bool IsNewSession()
    {
        // A null session yields a null key, so after a reset with no session the session is not
        // counted as new.
        var currentKey = _proxy.Session?.RobotKey;
        if (currentKey != _previousRobotKey)
        {
            _previousRobotKey = currentKey;
            return true;
        }

        return false;
    }

    private IEnumerable<PublishedProcess> FilterSupportedFrameworks(IEnumerable<PublishedProcess> processes)
    {
        // Non-Windows platforms only run Core processes
        return OperatingSystem.IsWindows() ? processes : processes.Where(process => process.TargetFramework is TargetFramework.Core);
    }

    private async Task UpdateProcesses(bool forceRefresh = false, bool autoInstall = false, bool autoStart = false)
    {
        var processes = await _proxy.GetProcesses(forceRefresh);

        var compatible = FilterSupportedFrameworks(processes);

        // Installed state is taken from the full list, not only the compatible processes.
        var installed = processes
            .Where(p => _projectCache.IsInstalled(p.ToPackage()))
            .ToHashSet();

        // The published list holds all processes, incompatible ones too, sorted by name.
        var mapped = processes.OrderBy(p => p.ProcessName)
            .Select(p => new LocalProcessInformation(p.ToApiProcess(), GetProcessInstallationState(p)))
            .ToArray();
        _agent.Invoke(a => a.OnProcessListUpdated(new(mapped)));

        // Both background tasks are started without awaiting and run alongside each other; their
        // errors are only traced.
        InstallNewOrUpdatedProcesses().TraceError();
        StartProcesses().TraceError();

        async Task InstallNewOrUpdatedProcesses()
        {
            // Auto-install needs both the caller's flag and the session's AutoInstall setting.
            if (!autoInstall || !_proxy.Session.AutoInstall)
            {
                return;
            }

            // Installs run one at a time, each with its own timeout, and stop as soon as the
            // orchestrator is no longer Connected; one failure is traced and the loop goes on.
            foreach (var process in compatible.Except(installed))
            {
                if (_proxy.OrchestratorInfo.State != ConnectionState.Connected)
                {
                    break;
                }

                using var timeoutSource = new CancellationTokenSource(Settings.InstallPackageTimeout);

                try
                {
                    await InstallProcess(new InstallProcessParameters(process.ProcessKey), timeoutSource.Token);
                }
                catch (Exception ex)
                {
                    ex.Trace();
                }
            }
        }

        async Task StartProcesses()
        {
            if (!autoStart)
            {
                return;
            }

            // Processes that already have a job in the proxy's job list are not started again.
            var processesToStart = compatible.Where(p =>
                p.ProcessSettings.AutoStartProcess && !IsThereAnyActiveInstanceOfProcess(p));

            foreach (var process in processesToStart)
            {
                try
                {
                    await StartAgentJob(new StartJobParameters(process.ProcessKey));
                }
                catch (Exception ex)
                {
                    ex.Trace();
                }
            }
        }

        ProcessInstallationState GetProcessInstallationState(PublishedProcess process)
        {
            // Installed wins over Installing if a process appears in both.
            if (installed.Contains(process))
            {
                return ProcessInstallationState.Installed;
            }

            if (_installingProcesses.Contains(process.ProcessKey))
            {
                return ProcessInstallationState.Installing;
            }

            return ProcessInstallationState.NotInstalled;
        }
    }

    public async Task<bool> InstallProcess(InstallProcessParameters parameters, CancellationToken ct)
    {
        var processKey = parameters.ProcessKey;

        // The process is looked up before it is marked, so a failed lookup leaves no Installing
        // mark.
        var process = await _proxy.GetProcessByKey(processKey, ct);

        try
        {
            // The list is republished right after marking, so clients see Installing during the
            // download.
            _installingProcesses.Add(processKey);
            await UpdateProcesses();
            await _proxy.InstallProcess(process, ct);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so no process stays shown as
            // Installing; exceptions still propagate to the caller.
            _installingProcesses.Remove(processKey);
            await UpdateProcesses();
        }
        // True is returned only when the install completed without an exception.
        return true;
    }

    public async Task<ProjectDetails> GetProjectDetails(GetProjectDetailsParameters parameters, CancellationToken ct)
    {
        var process = await _proxy.GetProcessByKey(parameters.ProcessKey, ct);
        return _projectCache.GetProjectDetails(process);
    }

    public async Task<JobData> StartAgentJob(StartJobParameters parameters)
    {
        var process = await _proxy.GetProcessByKey(parameters.ProcessKey);

        // The job is tagged as agent-started and carries the serialized arguments, internal
        // arguments and the picture-in-picture override.
        var job = JobModelUtils.BuildJobModelFromProcess(process, JobSource.Agent,
            parameters.Arguments.SerializeArgumentValues(), parameters.InternalArguments,
            new() { PipOverrides = new(parameters.StartsInPiP)});

        await _proxy.StartJob(job);

        return new JobData(job.Process.ToApiProcess(), job.Process.ProcessName, job.Id);
    }

    public async Task<bool> StopJob(StopJobParameters parameters)
    {
        // Returns true once the proxy's stop completes; failures propagate as exceptions.
        await _proxy.StopJob(parameters.JobIdentifier);
        return true;
    }

    public Task PauseJob(PauseJobParameters parameters)
        => _proxy.PauseJob(parameters.JobIdentifier);

    public Task ResumeJob(ResumeJobParameters parameters)
        => _proxy.ResumeJob(parameters.JobIdentifier);

    private void EmitStatus(RobotStatus status, string? details = null, ServerErrorCode serverErrorCode = ServerErrorCode.None, bool reSignInRequired = false)
    {
        // Session and orchestrator details are read at emission time; with no session the robot
        // type is null.
        _agent.Invoke(c => c.OnRobotStatusChanged(new(status)
        {
            LogInError = details,
            RobotType = _proxy.Session?.RobotType?.ToString(),
            TenantName = _proxy.OrchestratorInfo.TenantName,
            HasUnattendedRuntimes = _proxy.OrchestratorInfo.HasUnattendedRuntimes,
            ServerErrorCode = serverErrorCode,
            EndpointProtectionVendor = Utils.EndpointProtectionVendor,
            ReSignInRequired = reSignInRequired
        }));
    }

    private void EmitJobCompleted(EndedJobStatus status)
    {
        _agent.Invoke(c => c.OnJobCompleted(status.ToApiJobCompleted()));
    }

    private void EmitPackageDownloadEvent(PackageDownloadEventArgs args)
    {
        _agent.Invoke(c => c.OnPackageDownload(args.ToApiPackageDownloadEventArgs()));
    }

    private void EmitJobStatusChanged(RunningJobStatus status)
    {
        _agent.Invoke(c => c.OnJobStatusChanged(status.ToApiJobStatusChanged()));
    }

    Task ISingleThreadedHostedService.StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private bool IsThereAnyActiveInstanceOfProcess(PublishedProcess process)
    {
        // Active means any job in the proxy's list whose process has the same key.
        return _proxy.Jobs.Any(j => j.Process?.ProcessKey == process.ProcessKey);
    }

}

/*
 * Starts an executor process for an attended job: when pre-loaded job info was supplied it first
 * tries a pre-loaded executor, and otherwise launches the executable through the user-mode proxy
 * in the target session, returning a Process handle for the resulting pid.
 */
using System.Threading;
using System.Threading.Tasks;
using UiPath.Service.Core;
using UiPath.Models;

namespace UiPath.Service.Impl;

internal sealed class AttendedProcessStartHelper : IProcessStartHelper
{
    private readonly IUserModeProxy _userModeProxy;
    private readonly TargetSession _targetSession;
    private readonly IPreLoadedExecutorClient _preLoadedClient;
    private readonly PreLoadedJobInfo _preLoadedInfo;
    public AttendedProcessStartHelper(UserIdentity identity, IUserModeProxy userModeProxy, TargetSession targetSession, IPreLoadedExecutorClient preLoadedExecutorClient, PreLoadedJobInfo preLoadedInfo)
    {
        Identity = identity;
        _userModeProxy = userModeProxy;
        _targetSession = targetSession;
        _preLoadedClient = preLoadedExecutorClient;
        _preLoadedInfo = preLoadedInfo;
    }
    public UserIdentity Identity { get; }
    public async Task<System.Diagnostics.Process> Start(string executable, string arguments, CancellationToken ct)
    {
        var preLoadedExecutorPid = _preLoadedInfo is not null
            ? await _preLoadedClient.TryUsePreLoadedExecutorForJob(_preLoadedInfo, ct)
            : null;
        // A null pid from the pre-loaded attempt, or skipping it, falls back to starting a new
        // process.
        var executorPid = preLoadedExecutorPid ?? await _userModeProxy.StartProcess(new(executable, arguments, _targetSession), ct);
        // GetProcessById throws if that pid has already exited.
        return System.Diagnostics.Process.GetProcessById(executorPid);
    }
}

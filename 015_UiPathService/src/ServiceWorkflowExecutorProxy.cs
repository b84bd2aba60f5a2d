/*
 * Starts a workflow executor process in a user's Windows session for the service. Start launches
 * this work without awaiting it. The logon runs under a lock shared by all instances, and either
 * reuses an existing identity token or logs the user on through the session library with a
 * timeout. Cancellation and failure both end by closing the executor with a matching exit code.
 */
using Nito.AsyncEx;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Robot.Core;
using UiPath.Service.Core;
using UiPath.Service.Core.Utils;
using UiPath.Service.Core.Windows;
using UiPath.Service.Properties;
using UiPath.Service.Settings;
using UiPath.Shared;
using Session = UiPath.Service.Core.Windows.Session;

namespace UiPath.Service
{
    internal class ServiceWorkflowExecutorProxy : UserWorkflowExecutorProxy
    {
        /// <summary>
        /// Static, so only one session logon runs at a time across every proxy in the process.
        /// </summary>
        private static readonly AsyncLock LogonLock = new AsyncLock();
        private readonly IRobotTelemetryClient _telemetryClient;
        private readonly IUserCredential _credential;
        private readonly SessionSettings _sessionSettings;

        public ServiceWorkflowExecutorProxy(IMessageDispatcher dispatcher, IRobotSettings settings, IRobotTelemetryClient telemetryContainer, IUserCredential credential, SessionSettings sessionSettings, Guid id) : base(dispatcher, settings, id)
        {
            _telemetryClient = telemetryContainer;
            _credential = credential;
            _sessionSettings = sessionSettings;
        }

        /// <summary>
        /// The start task is handed to TraceError rather than awaited, so Start returns before the
        /// executor exists.
        /// </summary>
        public override async Task Start() => StartAsync().TraceError();

        private async Task StartAsync()
        {
            try
            {
                using (await LogonLock.LockAsync(_ctsForceStop.Token))
                {
                    var processId = await StartUsingSessionLibraryCore();
                    // ProcessId is set only when it differs from the executor process already
                    // tracked, if there is one.
                    if (_executorProcess?.Id != processId)
                    {
                        ProcessId = processId;
                    }
                }
    	        return;
            }
            catch (OperationCanceledException)
            {
                // Reached, for example, when force stop cancels the wait for the logon lock.
                CloseExecutor(ExecutorExitCode.ExecutorStoppedFromExecutorAttemptedStart, Resources.Robot_ExecutorStartCanceled);
            }
            catch (Exception ex)
            {
                ex.Trace();
                CloseExecutor(ExecutorExitCode.ExecutorFailedStart, string.Format(Resources.Robot_ExecutorFailedStart, ex.Message));
            }
        }

        private async Task<int> StartUsingSessionLibraryCore()
        {
            Trace.TraceInformation($"OpenInteractiveWindowsSession {Id}");
            var args = _credential.BuildArgsForSession(_sessionSettings);
            return await Task.Run(() =>
            {
                if (_credential is IdentityCredential clientCredential)
                {
                    // An existing identity supplies a token directly, so no logon or telemetry
                    // operation is needed.
                    return Session.StartProcessUsingToken(clientCredential.Identity.WindowsIdentity.Token, Executable, Arguments, args.Elevated);
                }
                using (var operation = _telemetryClient.StartOperation(new CreateSessionTelemetryOperation(args.LogonLibrary.ToString())))
                {
                    var processId = Session.StartProcessInSession(
                        args.UserName, args.Domain, args.Password, args.LogonLibrary, (uint)GetLogonTimeout().TotalMilliseconds,
                        Executable, Arguments, args.ConnectOptions, args.Smartcard, args.Elevated);
                    // End runs only when StartProcessInSession returns. If that call throws, End
                    // is skipped and the operation is only disposed.
                    operation.End();
                    return processId;
                }
            });
        }
    }
}

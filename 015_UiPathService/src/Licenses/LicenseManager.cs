/*
 * Decides how robot licensing is checked. While connected, and unless the client's version manager
 * enforces license verification, checks go through the Orchestrator client; otherwise they use the
 * local license permissions. It also tracks, per robot key, processes whose exit should lead to a
 * license release. RobotLicenseAutoReleaser watches those processes and dispatches
 * CheckLicenseForReleaseMsg for the robot once the last one exits. SetConnected and
 * SetDisconnected switch between the two modes, and disconnecting drops every releaser.
 */
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UiPath.Service.Core;
using UiPath.Core.Licensing;

namespace UiPath.Service.Licenses
{
    public class LicenseManager : ILicenseManager
    {
        private IOrchestratorClient _clientApi;
        private readonly IMessageDispatcher _dispatcher;
        /// <summary>
        /// Holds one auto-releaser per robot key; each is created on first registration and cleared
        /// on disconnect.
        /// </summary>
        private readonly Dictionary<Guid, RobotLicenseAutoReleaser> _licenseAutoReleasers = new Dictionary<Guid, RobotLicenseAutoReleaser>();

        public LicenseManager(IMessageDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            // Starts disconnected, so UseServerLicense is false until SetConnected supplies a
            // client.
            _clientApi = null;
        }
        
        /// <summary>
        /// Executed for Robot.AcquireLicense message
        /// </summary>
        public async Task AcquireServerLicense(Guid robotKey, System.Threading.CancellationToken ct)
        {
            // Explicit acquire and release require server mode; without it they throw instead of
            // falling back to local licensing.
            if (!UseServerLicense)
            {
                throw new NotSupportedException(Resources.ServerLicensingNotAvailable);
            }
            await _clientApi.AcquireLicense(robotKey, ct);
        }

        /// <summary>
        /// Executed for Robot.ReleaseLicense message
        /// </summary>
        public async Task ReleaseServerLicense(Guid robotKey, System.Threading.CancellationToken ct)
        {
            if (!UseServerLicense)
            {
                throw new NotSupportedException(Resources.ServerLicensingNotAvailable);
            }
            await _clientApi.ReleaseLicense(robotKey, ct);
        }

        public async Task CheckLicense(Guid robotKey, System.Threading.CancellationToken ct)
        {
            // In server mode the check is an acquire against Orchestrator; otherwise the local
            // license must grant ReceivesBackground, or an exception is thrown.
            if (UseServerLicense)
            {
                await _clientApi.AcquireLicense(robotKey, ct);
            }
            else
            {
                CheckLocalPermission(Permission.ReceivesBackground);
            }
        }

        public void RegisterProcForRelease(Guid robotKey, int autoReleaseProcessId)
        {
            RobotLicenseAutoReleaser rlr;
            // Creates the releaser lazily, so repeated registrations for the same robot share one
            // instance that holds all of its processes.
            if (!_licenseAutoReleasers.TryGetValue(robotKey, out rlr))
            {
                rlr = new RobotLicenseAutoReleaser(robotKey, _dispatcher);
                _licenseAutoReleasers[robotKey] = rlr;
            }

            rlr.RegisterProcForRelease(autoReleaseProcessId);
        }

        public bool HasRegisteredProcForRelease(Guid robotKey)
        {
            RobotLicenseAutoReleaser rlr;
            if (!_licenseAutoReleasers.TryGetValue(robotKey, out rlr))
                return false;

            return rlr.HasAttachedProcess;
        }

        public bool UseServerLicense
        {
            get
            {
                // A connected client is not enough on its own: when its version manager enforces
                // license verification, server mode is off and checks go local.
                return _clientApi != null && !_clientApi.VersionManager.EnforceLicenseVerification;
            }
        }

        public void SetDisconnected()
        {
            _clientApi = null;
            // After cleanup, the releasers' process lists are empty, so any exit callback that
            // still runs finds no entry and only traces a warning.
            CleanupReleaseLicense();
        }

        public void SetConnected(IOrchestratorClient clientApi)
        {
            _clientApi = clientApi;
        }

        private void CheckLocalPermission(Permission permission)
        {            
            License.Reload();
            if (!License.HasPermission(permission))
            {
                throw new Exception(string.Format(Resources.PermissionMissing, permission));
            }
        }

        public void CleanupReleaseLicense()
        {
            foreach (var rlr in _licenseAutoReleasers.Values)
            {
                rlr.Cleanup();
            }
            _licenseAutoReleasers.Clear();
        }
    }

    /// <summary>
    /// Auto release of robot license when the attached processes exit.
    /// </summary>
    class RobotLicenseAutoReleaser
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly Guid _robotKey;
        private readonly List<Process> _attachedProcesses = new List<Process>();

        public RobotLicenseAutoReleaser(Guid robotKey, IMessageDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _robotKey = robotKey;
        }

        
        public void RegisterProcForRelease(int processId)
        {
            try
            {
                // Registering an id that is already attached does nothing, so one exit is counted
                // per process rather than per registration.
                if (_attachedProcesses.Exists(proc => proc.Id == processId))
                {
                    return;
                }

                // GetProcessById throws when no process with that id is running; the catch traces
                // it, and nothing is attached.
                var process = Process.GetProcessById(processId);
                // Exited is raised only when EnableRaisingEvents is true.
                process.EnableRaisingEvents = true;
                process.Exited += async (sender, evArgs) =>
                {
                    // Unregistering is handed to the dispatcher's processing thread, so the list
                    // is changed there rather than on the thread that raises Exited.
                    await _dispatcher.RunOnProcessingThread(async () => { await UnregisterProc(processId); });
                };

                _attachedProcesses.Add(process);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"{nameof(RegisterProcForRelease)} failed for processId={processId}, ex: {ex.ToString()}");
            }
        }

        private async Task UnregisterProc(int processId)
        {
            try
            {
                var process = _attachedProcesses.Find(p => p.Id == processId);
                if (process == null)
                {
                    Trace.TraceWarning($"ProcessId={processId} not found in the attached processes list.");
                    return;
                }

                _attachedProcesses.Remove(process);
                process.Dispose();

                // A release is requested only when the last attached process exits. With ids 10
                // and 20 attached, the exit of 10 leaves one entry and sends nothing; the exit of
                // 20 empties the list and dispatches the check message.
                if (_attachedProcesses.Count == 0)
                {
                    // No attached processes, proceed with license release
                    await _dispatcher.DispatchMessage(new Messages.Robot.CheckLicenseForReleaseMsg(_robotKey),
                           System.Threading.CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Failed to auto release server license for processId={processId}, ex: {ex.ToString()}");
            }
        }

        public void Cleanup()
        {
            try
            {
                foreach (var proc in _attachedProcesses)
                {
                    proc.Dispose();
                }
                _attachedProcesses.Clear();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"{nameof(Cleanup)} failed, ex: {ex.ToString()}");
            }
        }

        public bool HasAttachedProcess
        {
            get { return _attachedProcesses.Count > 0; }
        }
    }
}

/*
 * Manages the service's link to the server as a message handler: connect, disconnect,
 * service-state and remote-process messages reach it through the routing table. OnConnect resolves
 * a server address and key, then builds a client, a log uploader and a notification processor.
 * Only after all of that does it publish the client in _client and save the address, key and
 * connection string to settings; Disconnect reverses this and clears the saved key. The
 * constructor reconnects from saved settings by dispatching a connect message. Other handlers
 * treat a non-null _client as connected, and a dispatched RobotsStatusMsg supplies the current
 * robots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Configuration;
using UiPath.Core.Licensing;
using UiPath.Models;
using UiPath.Models.Service;
using UiPath.Models.Service.Impl;
using UiPath.Models.Service.Models;
using UiPath.Service.Core;
using UiPath.Service.Licenses;
using UiPath.Service.Orchestrator.Clients;
using UiPath.Service.Orchestrator.Core;
using UiPath.Service.Orchestrator.Logging;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Settings;
using static UiPath.Service.Messages.Execution;
using static UiPath.Service.Messages.Remote;
using static UiPath.Service.Messages.Robot;

namespace UiPath.Service.Orchestrator
{
    /// <summary>
    /// The service's connection to the server: connect and disconnect, the service state, and the
    /// processes the server gives this machine's robots.
    /// </summary>
    internal class OrchestratorConnection : BaseHandlerImpl
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly LicenseManager _licenseManager;
        private readonly IRobotReadWriteSettings _settings;
        private readonly string _logQueuePath;
        /// <summary>
        /// Non-null only after a connect fully succeeds; the handlers below read it as the
        /// connected flag.
        /// </summary>
        private IOrchestratorClient _client;
        /// <summary>
        /// Built by OnConnect and torn down by StopNotifications, which also runs when a connect
        /// attempt fails partway.
        /// </summary>
        private NotificationProcessor _processor;
        private BatchedDiskLogger _logger;
        private ConnectionState _state = ConnectionState.Disconnected;
        /// <summary>
        /// Starts true so no failure is reported before any attempt; ServiceState prefers the
        /// client's own value while connected.
        /// </summary>
        private bool _succeededLastConnection = true;

        public OrchestratorConnection(IMessageDispatcher dispatcher, LicenseManager licenseManager, IRobotReadWriteSettings settings, string logQueuePath)
        {
            _dispatcher = dispatcher;
            _licenseManager = licenseManager;
            _settings = settings;
            _logQueuePath = logQueuePath;
            // Registered before the connect message below is dispatched, so this handler is in
            // place to receive it.
            dispatcher.RegisterHandler(this);

            // the connection the settings keep (OnConnect stores it, Disconnect clears it) is made again
            var info = !string.IsNullOrEmpty(settings.ConnectionString) ? new ConnectionInfoConnectionString(settings.ConnectionString)
                : !string.IsNullOrEmpty(settings.UiPathServerUrl) && !string.IsNullOrEmpty(settings.RobotKey) ? new ConnectionInfoLicenceKey(settings.RobotKey, settings.UiPathServerUrl)
                : (IConnectionInfo)null;
            // With neither a connection string nor both an address and a key saved, info is null
            // and the service starts disconnected.
            if (info != null)
            {
                // Not awaited, so the constructor returns at once; a failed reconnect is only
                // traced, through the faulted-only continuation.
                dispatcher.DispatchMessage(new ConnectToServerMsg(info, null)).ContinueWith(
                    t => Trace.TraceWarning("Connecting to " + settings.UiPathServerUrl + " failed: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Reads the server address and key from the connection info, or from the server's
        /// enrollment answer for a connection string.
        /// </summary>
        private async Task OnConnect(IMessage message, CancellationToken ct)
        {
            var info = ((ConnectToServerMsg)message).Value;
            // Invalid connection info throws before any state changes.
            info.ThrowIfInvalid();
            if (_client != null)
            {
                // An existing connection is dropped first, which also clears the saved key and
                // connection string until this connect stores them again.
                await Disconnect(ct);
            }

            // OnGetServiceState reports Pending while the network calls below run.
            _state = ConnectionState.Pending;
            try
            {
                string url, key;
                if (info is ConnectionInfoConnectionString cs)
                {
                    // For a connection string, the server address and licence key come from the
                    // server's enrollment answer.
                    var enrollment = await OrchestratorEnrollment.GetEnrollmentDataAsync(cs.ConnectionString, ct);
                    url = enrollment.OrchestratorUrl;
                    key = enrollment.LicenseKey;
                }
                else
                {
                    var lk = (ConnectionInfoLicenceKey)info;
                    url = lk.ServerUrl;
                    key = lk.LicenceKey;
                }

                // One client serves the settings and connect calls, and it is published only after
                // every step succeeds.
                var client = await OrchestratorClientFactory.GetClientAsync(url, ct);
                var serverSettings = await client.GetSettingsAsync(url, key, ct);
                // The returned robots seed the notification processor; their count is also used in
                // the trace below.
                var robots = await client.ConnectAsync(key, ct);

                // A fresh logger for each connection, queueing to the file given to the
                // constructor.
                _logger = new BatchedDiskLogger(100);
                // If the server's version supports batch submission, the whole batch goes in one
                // call; otherwise each entry is sent by its own SubmitLogEvents call, one after
                // another.
                _logger.Initialize(_logQueuePath, client.VersionManager.SubmitBatchLogs
                    ? (Func<IEnumerable<string>, Guid, CancellationToken, Task>)client.SubmitBatchLogs
                    : async (logs, robotKey, token) =>
                    {
                        foreach (var log in logs)
                            await client.SubmitLogEvents(log, robotKey, token);
                    });
                _processor = new NotificationProcessor(_dispatcher, _logger, serverSettings, client);
                await _processor.Init(robots);

                // Set only after Init completes, so a failed connect never leaves a half-built
                // client visible to other handlers.
                _client = client;
                _licenseManager.SetConnected(client);
                _state = ConnectionState.Connected;
                _succeededLastConnection = true;

                // Saved so the constructor can reconnect on the next start; for a connection
                // string, the address and key from enrollment are saved too.
                _settings.UiPathServerUrl = url;
                _settings.SetSettingValue(SettingsName.RobotKey, key);
                if (info is ConnectionInfoConnectionString connectionString)
                {
                    _settings.SetSettingValue(SettingsName.ConnectionString, connectionString.ConnectionString);
                }
                Trace.TraceInformation($"Connected to {url} with {robots.Count()} robot(s)");
            }
            catch (Exception)
            {
                // On any failure it reports disconnected and a failed last attempt, drops whatever
                // processor and logger were built, and rethrows to the caller.
                _state = ConnectionState.Disconnected;
                _succeededLastConnection = false;
                await StopNotifications();
                throw;
            }
        }

        private Task OnDisconnect(IMessage message, CancellationToken ct) => Disconnect(ct);

        /// <summary>
        /// Tells the server the robots go offline, then drops them and the server licence.
        /// </summary>
        private async Task Disconnect(CancellationToken ct)
        {
            // Captured before _client is cleared, so the server can still be told the robots went
            // offline below.
            var client = _client;
            var robotsStatus = new RobotsStatusMsg();
            // Another handler fills Response; it is asked before notifications stop and robots are
            // deleted, so the list still holds them.
            await _dispatcher.DispatchMessage(robotsStatus);
            await StopNotifications();
            _client = null;
            // Cleared before the server call, so the service is disconnected locally even if that
            // call fails.
            _licenseManager.SetDisconnected();
            _state = ConnectionState.Disconnected;
            // A null response is treated as no robots.
            var robots = robotsStatus.Response ?? Enumerable.Empty<RobotStatus>();
            await _dispatcher.DispatchMessage(new DeleteRobotsMsg(robots.Select(r => r.RobotKey).ToList()));
            // Clearing these stops the constructor from reconnecting on the next start.
            // UiPathServerUrl stays, so GetServiceState still reports LicenseKey as the available
            // type.
            _settings.SetSettingValue(SettingsName.RobotKey, null);
            _settings.SetSettingValue(SettingsName.ConnectionString, null);
            if (client != null)
            {
                try
                {
                    // Every robot is reported Offline; a failure is only traced, since local state
                    // is already cleared.
                    await client.DisconnectAsync(robots.Select(r => new HeartbeatData(r) { RobotState = SessionState.Offline }).ToList(), ct);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Disconnect from server failed: " + ex.Message);
                }
            }
        }

        private async Task StopNotifications()
        {
            // The processor, which was given the logger, is shut down before the logger.
            if (_processor != null)
            {
                await _processor.Shutdown();
                _processor = null;
            }
            if (_logger != null)
            {
                // A failing logger shutdown is only traced, so the field is still cleared.
                try
                {
                    await _logger.Shutdown();
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning(ex.Message);
                }
                _logger = null;
            }
        }

        /// <summary>
        /// HasLicense: while connected, whether the server licensed a robot here; otherwise whether
        /// the local licence allows running jobs.
        /// </summary>
        private async Task OnGetServiceState(IMessage message, CancellationToken ct)
        {
            var msg = (GetServiceStateMsg)message;
            bool hasLicense;
            // When connected, the service is licensed if any robot reports HasLicense; a null
            // response counts as unlicensed.
            if (_client != null)
            {
                var robots = new RobotsStatusMsg();
                await _dispatcher.DispatchMessage(robots);
                hasLicense = robots.Response?.Any(r => r.HasLicense) == true;
            }
            else
            {
                // When disconnected, the local licence is reloaded on each call and then checked
                // for the ReceivesBackground permission.
                License.Reload();
                hasLicense = License.HasPermission(Permission.ReceivesBackground);
            }
            msg.Response = new ServiceState
            {
                ConnectionState = _state,
                AvailableConnectionType = !string.IsNullOrEmpty(_settings.ConnectionString) ? ConnectionType.ConnectionString
                    : !string.IsNullOrEmpty(_settings.UiPathServerUrl) ? ConnectionType.LicenseKey : ConnectionType.Undefined,
                SucceededLastConnection = _client?.SucceededLastConnection ?? _succeededLastConnection,
                HasLicense = hasLicense
            };
        }

        /// <summary>
        /// Null while disconnected, so the caller falls back to the local processes.
        /// </summary>
        private async Task OnGetRemoteProcesses(IMessage message, CancellationToken ct)
        {
            var msg = (GetRemoteProcessesMsg)message;
            // Null rather than an empty list marks the disconnected case.
            if (_client == null)
            {
                msg.Response = null;
                return;
            }
            var robots = new RobotsStatusMsg();
            await _dispatcher.DispatchMessage(robots);
            var processes = new List<PublishedProcess>();
            // Processes are fetched robot by robot, in sequence, and concatenated; a process
            // associated with two robots appears twice.
            foreach (var robot in robots.Response ?? Enumerable.Empty<RobotStatus>())
            {
                processes.AddRange(await _client.GetAssociatedProcesses(robot.RobotKey.ToString(), ct));
            }
            msg.Response = processes;
        }

        private Task OnNoRobots(IMessage message, CancellationToken ct)
        {
            Trace.TraceWarning("The server maps no robot to this machine any more.");
            return Task.FromResult(0);
        }

        /// <summary>
        /// Shutdown stops notifications and logging but keeps the saved connection settings, so the
        /// next start reconnects.
        /// </summary>
        private Task OnShutdown(IMessage message, CancellationToken ct) => StopNotifications();

        /// <summary>
        /// Each message type maps to one handler; adding the same type twice would make
        /// Dictionary.Add throw.
        /// </summary>
        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            routingTable.Add(typeof(ConnectToServerMsg), OnConnect);
            routingTable.Add(typeof(DisconnectFromServerMsg), OnDisconnect);
            routingTable.Add(typeof(GetServiceStateMsg), OnGetServiceState);
            routingTable.Add(typeof(GetRemoteProcessesMsg), OnGetRemoteProcesses);
            routingTable.Add(typeof(NoRobots), OnNoRobots);
            routingTable.Add(typeof(Shutdown), OnShutdown);
        }
    }
}

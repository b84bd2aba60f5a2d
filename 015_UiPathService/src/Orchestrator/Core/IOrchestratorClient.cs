/*
 * Declares how a service talks to an Orchestrator server. It connects with a license key to get
 * robot details, exchanges heartbeats for robot commands, reports job state and logs, and acquires
 * or releases a license per robot. GetSettingsAsync returns the endpoint URLs and keys, and
 * VersionManager exposes feature flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Service.Orchestrator.Interfaces;
using UiPath.Service.Orchestrator.Models;

namespace UiPath.Service.Orchestrator.Core
{
    public interface IOrchestratorClient
    {
        /// <summary>
        /// Each returned IRobotCommand names a target robot by Guid key and carries a JSON payload
        /// that can be converted to an IMessage.
        /// </summary>
        Task<IEnumerable<IRobotCommand>> SubmitHeartbeatAsync(IEnumerable<HeartbeatData> hbtsData, CancellationToken ct);
        /// <summary>
        /// Returns no result; IOrchestratorVersion has a matching SubmitJobStateAvailable flag.
        /// </summary>
        Task SubmitJobStateAsync(IEnumerable<HeartbeatData> hbtsData, CancellationToken ct);
        Task<IEnumerable<RobotDetails>> ConnectAsync(string licenseKey, CancellationToken ct);
        Task DisconnectAsync(IEnumerable<HeartbeatData> robotsStatus, CancellationToken ct);
        Task<List<PublishedProcess>> GetAssociatedProcesses(string robotKey, CancellationToken ct);
        Task<IOrchestratorSettings> GetSettingsAsync(string configurationUrl, string licenseKey, CancellationToken ct);
        /// <summary>
        /// Sends a single message; SubmitBatchLogs sends many for the same robot key, and
        /// IOrchestratorVersion has a flag of the same name.
        /// </summary>
        Task SubmitLogEvents(string message, Guid robotKey, CancellationToken ct);
        Task SubmitBatchLogs(IEnumerable<string> messages, Guid robotKey, CancellationToken ct);
        Task AcquireLicense(Guid robotKey, CancellationToken ct);
        Task ReleaseLicense(Guid robotKey, CancellationToken ct);
        IOrchestratorVersion VersionManager { get; }
        bool SucceededLastConnection { get; }
    }

    public interface IOrchestratorSettings
    {
        string SignalRHubUrl { get; }
        string SignalRHubName { get; }
        string LoggingUrl { get; }
        string DeploymentUrl { get; }
        string NugetApiKey { get; }
        string ActivitiesFeed { get; }
        string MonitoringUrl { get; }
        string ConfigurationUrl { get; }
        string QueuesUrl { get; }
        string LicenseKey { get; }
    }
}

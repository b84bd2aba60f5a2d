/*
 * Serves robot connection and logging settings over the service API. The machine-key read also
 * requires the administrator check, which throws UnauthorizedAccessException on failure. Connect
 * and disconnect are not done here but dispatched as messages. Log level and tracing are written
 * straight into the robot settings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UiPath.CoreIpc;
using UiPath.Models;
using UiPath.Models.Service;
using UiPath.Robot.Core;
using UiPath.Service.Api;
using UiPath.Service.Messages.Remote;
using UiPath.Service.Properties;
using UiPath.Service.Settings;

namespace UiPath.Service.Core
{
    /// <summary>
    /// Connection and logging operations; those that change connection state, log level or
    /// tracing need admin rights.
    /// </summary>
    public class SettingsOperations : ISettingsOperations
    {
        private readonly IMessageDispatcher _dispatcher;
        private readonly IConnectionSettings _connectionSettings;
        private readonly IRobotSettings _robotSettings;

        public SettingsOperations(IMessageDispatcher dispatcher, IConnectionSettings connectionSettings, IRobotSettings robotSettings)
        {
            _dispatcher = dispatcher;
            _connectionSettings = connectionSettings;
            _robotSettings = robotSettings;
        }

        /// <summary>
        /// Every caller passes when the service is not running privileged. Otherwise the caller's
        /// Windows identity, taken from the message, must hold the administrator role. The
        /// impersonable identity is disposed once checked.
        /// </summary>
        private static bool HasAdminRights(Message message)
        {
            using (var caller = ClientUtils.ImpersonableIdentity(message))
            {
                return !ServiceDeployment.IsPrivilegedService || caller.WindowsIdentity.HasAdministratorRole();
            }
        }

        private static void CheckAdminRights(Message message)
        {
            if (!HasAdminRights(message))
                throw new UnauthorizedAccessException(Resources.Robot_AdministratorRightsNeeded);
        }

        /// <summary>
        /// Gives the same answer as the admin check but does not throw, so a client can ask before
        /// trying to connect.
        /// </summary>
        public async Task<bool> IsCurrentUserAllowedToConnect(Message message) => HasAdminRights(message);

        /// <summary>
        /// The admin check and the dispatch both run inside the delegate given to
        /// HttpExceptions.Improve. The licence-key connection info pairs the machine key with the
        /// Orchestrator URL.
        /// </summary>
        public Task<bool> ConnectToServer(ConnectToServerParameters parameters, CancellationToken ct = default)
            => HttpExceptions.Improve(async () =>
            {
                CheckAdminRights(parameters);
                await _dispatcher.DispatchMessage(new ConnectToServerMsg(new ConnectionInfoLicenceKey(parameters.MachineKey, parameters.OrchestratorUrl)));
                return true;
            });

        public async Task<bool> ConnectUsingConnectionString(string connectionString, Message message = null)
        {
            CheckAdminRights(message);
            await _dispatcher.DispatchMessage(new ConnectToServerMsg(new ConnectionInfoConnectionString(connectionString)));
            return true;
        }

        public async Task<bool> DisconnectFromServer(Message message = null, CancellationToken ct = default)
        {
            CheckAdminRights(message);
            await _dispatcher.DispatchMessage(new DisconnectFromServerMsg());
            return true;
        }

        /// <summary>
        /// Reading the machine key needs the same administrator check as the write operations.
        /// </summary>
        public async Task<string> GetMachineKey(Message message = null)
        {
            CheckAdminRights(message);
            return _connectionSettings.MachineKey;
        }

        public async Task<bool> SetLogLevel(SetValueParameters<LogLevel> parameters)
        {
            CheckAdminRights(parameters);
            _robotSettings.LogLevel = parameters.Value;
            return true;
        }

        /// <summary>
        /// The getters below read current settings with no rights check.
        /// </summary>
        public async Task<string> GetOrchestratorUrl() => _connectionSettings.OrchestratorUrl;

        public async Task<string> GetServiceUrl() => _connectionSettings.BaseServiceUrl;

        public async Task<LogLevel> GetLogLevel() => _robotSettings.LogLevel;

        public async Task<bool> SetLowLevelTracing(bool value, Message message = null)
        {
            CheckAdminRights(message);
            _robotSettings.LowLevelTracing = value;
            return true;
        }
    }
}

/*
 * Pairs the service state read from the broker with the exception from a failed read. A default
 * instance describes a disconnected service with no connection type, a successful last connection
 * and no error, so it still counts as connected to the service.
 */
using System;
using UiPath.Models.Service;
using UiPath.Models.Service.Models;

namespace UiPath.Robot.Agent
{
    public class ServiceStateModel
    {
        public ServiceStateModel()
        {
            StateService = new ServiceState { ConnectionState = ConnectionState.Disconnected, AvailableConnectionType = ConnectionType.None, SucceededLastConnection = true };
        }

        public ServiceState StateService { get; set; }

        public Exception Error { get; set; }

        /// <summary>
        /// The service counts as reachable exactly when no read error is stored.
        /// </summary>
        public bool ConnectedToService { get { return Error == null; } }

        /// <summary>
        /// Compares reachability, connection state, connection type, last-connection result and
        /// license flag; the error object and any other state fields are ignored. A null argument
        /// or null StateService throws.
        /// </summary>
        public bool IsSameState(ServiceStateModel serviceStateMode)
        {
            return ConnectedToService == serviceStateMode.ConnectedToService
                && StateService.ConnectionState == serviceStateMode.StateService.ConnectionState
                && StateService.AvailableConnectionType == serviceStateMode.StateService.AvailableConnectionType
                && StateService.SucceededLastConnection == serviceStateMode.StateService.SucceededLastConnection
                && StateService.HasLicense == serviceStateMode.StateService.HasLicense;
        }
    }
}

/*
 * Data holder reporting the service's connection state, available connection type, last connection
 * outcome and license flag.
 */
namespace UiPath.Models.Service.Models
{
    public class ServiceState
    {
        public ConnectionState ConnectionState { get; set; }
        public ConnectionType AvailableConnectionType { get; set; }
        public bool SucceededLastConnection { get; set; }
        public bool HasLicense { get; set; }
    }
}

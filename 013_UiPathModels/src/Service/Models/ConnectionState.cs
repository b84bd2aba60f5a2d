/*
 * States a service connection can be in, with Pending at zero.
 */
namespace UiPath.Models.Service.Models
{
    public enum ConnectionState
    {
        Pending,
        Connected,
        Disconnected,
        Trying,
        Updating
    }
}

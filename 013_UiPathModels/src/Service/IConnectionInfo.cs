/*
 * Connection settings with a type and two validity checks, one returning a boolean, one throwing.
 */
namespace UiPath.Models.Service
{
    public interface IConnectionInfo
    {
        ConnectionType Type { get; set; }

        bool IsValid();

        void ThrowIfInvalid();
    }
}

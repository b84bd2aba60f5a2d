/*
 * Kinds of connection a service can be configured with.
 */
namespace UiPath.Models.Service
{
    public enum ConnectionType
    {
        Undefined,
        LicenseKey,
        ConnectionString,
        None,
        StaticProvision,
        DynamicProvision
    }
}

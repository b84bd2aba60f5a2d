/*
 * Session store choices; Redis comes first, so it is the default value 0.
 */
namespace UiPath.Migration.Parameters
{
    public enum SignalrSessionStoreType
    {
        Redis,
        SQLServer
    }
}

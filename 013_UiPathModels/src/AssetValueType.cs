/*
 * Kinds of value an asset can hold, from text to credentials.
 */
namespace UiPath.Models
{
    public enum AssetValueType
    {
        DBConnectionString,
        HttpConnectionString,
        Text,
        Bool,
        Integer,
        Credential,
        WindowsCredential,
        KeyValueList
    }
}

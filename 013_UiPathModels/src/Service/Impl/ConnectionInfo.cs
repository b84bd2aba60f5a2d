/*
 * Describes how a client connects to a server and picks the concrete form from JSON. The base form
 * has the Undefined type and is never valid. FromJsonValue reads the JSON as this base type only
 * to learn its Type, then reads the same text again as the matching subclass.
 */
using System;
using UiPath.Shared;

namespace UiPath.Models.Service.Impl
{
    public class ConnectionInfo : IConnectionInfo
    {
        public ConnectionInfo()
        {
            Type = ConnectionType.Undefined;
        }

        public ConnectionType Type { get; set; }

        public virtual bool IsValid() => false;

        public virtual void ThrowIfInvalid() => throw new InvalidOperationException("Invalid connection info!");
   

        public static IConnectionInfo FromJsonValue(string jsonValue)
        {
            if (jsonValue == null)
                throw new InvalidOperationException("Invalid json connection info!");

            var connectionInfo = JsonParser.DeserializeObject<ConnectionInfo>(jsonValue);
            if (connectionInfo == null)
                throw new InvalidOperationException("Invalid connection info!");

            // Undefined or any other unmatched type ends in an exception, so a caller gets either
            // a subclass instance or an error, never the base form.
            switch (connectionInfo.Type)
            {
                case ConnectionType.LicenseKey:
                    return JsonParser.DeserializeObject<ConnectionInfoLicenceKey>(jsonValue);
                case ConnectionType.ConnectionString:
                    return JsonParser.DeserializeObject<ConnectionInfoConnectionString>(jsonValue);
                default:
                    throw new InvalidOperationException($"Failed to translate connection info type : {connectionInfo.Type}");
            }
        }

    }
}

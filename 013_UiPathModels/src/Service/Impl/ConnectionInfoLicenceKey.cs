/*
 * Connection details made of a server URL and a licence key, tagged with the LicenseKey type that
 * ConnectionInfo.FromJsonValue switches on. Both values must have non-whitespace content to be
 * valid; ThrowIfInvalid turns a failed check into an InvalidOperationException.
 */
using System;

namespace UiPath.Models.Service.Impl
{
    public class ConnectionInfoLicenceKey : ConnectionInfo 
    {
        public ConnectionInfoLicenceKey(string licenceKey, string serverUrl)
        {
            Type = ConnectionType.LicenseKey;
            LicenceKey = licenceKey;
            ServerUrl = serverUrl;
        }

        public string ServerUrl { get; protected set; }
        public string LicenceKey { get; protected set; }
 
        public override bool IsValid()
        {
            return !String.IsNullOrWhiteSpace(ServerUrl) && !String.IsNullOrWhiteSpace(LicenceKey);
        }

        public override void ThrowIfInvalid()
        {
            if (!IsValid())
                throw new InvalidOperationException("Orchestrator url and robot key are required!");
        }
    }
}

/*
 * Connection details holding one connection string; they count as valid only when that string has
 * non-whitespace content, and ThrowIfInvalid raises an InvalidOperationException otherwise.
 */
using System;

namespace UiPath.Models.Service.Impl
{
    public class ConnectionInfoConnectionString : ConnectionInfo 
    {
        public ConnectionInfoConnectionString(string connectionString)
        {
            Type = ConnectionType.ConnectionString;
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; protected set; }
 
        public override bool IsValid()
        {
            // Null, empty and all-whitespace strings all fail.
            return !String.IsNullOrWhiteSpace(ConnectionString);
        }

        public override void ThrowIfInvalid()
        {
            if (!IsValid())
                throw new InvalidOperationException("Connection string is required!");
        }
    }
}

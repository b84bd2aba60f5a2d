/*
 * Holds a reflection walk down a chain of properties, and SqlLock, which runs work on one server
 * instance at a time through SQL Server application locks. SqlLock opens its own connection to the
 * default database and keeps it open for the life of the lock, because a session-owned applock
 * lasts only as long as its session. Dispose releases the lock first and then closes that
 * connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using UiPath.Core.Settings;

namespace UiPath.Core.Helpers
{
    public static class ReflectionHelpers
    {
        /// <summary>
        /// Follows the property path from the object; null as soon as a step is null.
        /// </summary>
        public static object GetNestedPropertiesValue(object obj, PropertyInfo[] properties)
        {
            // A null path gives null, while an empty path gives back the object itself.
            if (properties == null)
                return null;

            foreach (var property in properties)
            {
                if (obj == null)
                    return null;
                obj = property.GetValue(obj);
            }

            return obj;
        }
    }

    /// <summary>
    /// A SQL Server application lock on the default database, held until disposed, so that only
    /// one server instance at a time runs the guarded work.
    /// </summary>
    public sealed class SqlLock : IDisposable
    {
        private readonly SqlConnection _connection;
        private readonly string _name;

        public SqlLock(string name)
        {
            _name = name;
            _connection = new SqlConnection(ApplicationSettings.DefaultConnectionString);
            _connection.Open();
            // A CommandTimeout of 0 together with a LockTimeout of -1 makes the constructor wait
            // with no limit, blocking the calling thread while another instance holds the lock.
            using (var command = new SqlCommand("sp_getapplock", _connection) { CommandType = CommandType.StoredProcedure, CommandTimeout = 0 })
            {
                command.Parameters.AddWithValue("@Resource", name);
                command.Parameters.AddWithValue("@LockMode", "Exclusive");
                command.Parameters.AddWithValue("@LockOwner", "Session");
                command.Parameters.AddWithValue("@LockTimeout", -1);
                // sp_getapplock reports its outcome in the return value: 0 or 1 means the lock was
                // granted, and a negative value means it was not, so only negative results throw.
                var result = command.Parameters.Add("@Result", SqlDbType.Int);
                result.Direction = ParameterDirection.ReturnValue;
                command.ExecuteNonQuery();
                if ((int)result.Value < 0)
                    throw new InvalidOperationException($"Could not take the lock {name}.");
            }
        }

        /// <summary>
        /// Releases the lock under the same resource name and session owner it was taken with, then
        /// disposes the connection that held the session.
        /// </summary>
        public void Dispose()
        {
            using (var command = new SqlCommand("sp_releaseapplock", _connection) { CommandType = CommandType.StoredProcedure })
            {
                command.Parameters.AddWithValue("@Resource", _name);
                command.Parameters.AddWithValue("@LockOwner", "Session");
                command.ExecuteNonQuery();
            }

            _connection.Dispose();
        }
    }
}

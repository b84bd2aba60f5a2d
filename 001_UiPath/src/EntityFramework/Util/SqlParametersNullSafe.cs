using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.DependencyResolution;

namespace UiPath.EntityFramework.Util
{
    /// <summary>
    /// Parameters for raw SQL: a null value is sent as DBNull. The parameter is made by the
    /// provider of the "Default" connection string, so the same SQL runs on SQL Server and SQLite.
    /// </summary>
    public static class SqlParametersNullSafe
    {
        public static DbParameter Create(string name, object value)
        {
            var providerName = ConfigurationManager.ConnectionStrings["Default"]?.ProviderName;
            var factory = DbConfiguration.DependencyResolver.GetService<DbProviderFactory>(
                string.IsNullOrEmpty(providerName) ? "System.Data.SqlClient" : providerName);

            var parameter = factory.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }
    }
}

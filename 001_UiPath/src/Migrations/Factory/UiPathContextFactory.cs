/*
 * Builds a context of any DbContext type from the application's default connection string, and
 * throws if that string is blank.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using UiPath.Core.Settings;

namespace UiPath.Migrations.Factory
{
    public abstract class UiPathContextFactory<T> : IDbContextFactory<T> where T : DbContext
    {
        public T Create()
        {
            string connString = ApplicationSettings.DefaultConnectionString;
            if (string.IsNullOrWhiteSpace(connString))
                throw new ConfigurationErrorsException("Could not find database connection string.");

            // T must have a public constructor that takes a single string; if it does not,
            // Activator throws MissingMethodException.
            return (T)Activator.CreateInstance(typeof(T), connString);
        }
    }
}

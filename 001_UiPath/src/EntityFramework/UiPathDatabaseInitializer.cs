/*
 * Makes sure the database exists and is migrated to the latest version. A SQLite connection is
 * handed to SqliteDatabase.CreateIfNew, and nothing else runs for it. For SQL Server, a missing
 * database is first created through a separate connection to master, with a fixed collation and
 * read-committed snapshot turned on. After that, the base Entity Framework migration runs inside a
 * SqlLock scope with a fixed name.
 */
using System.Data.Entity;
using System.Data.SqlClient;
using UiPath.Core.Helpers;
using UiPath.Migrations;

namespace UiPath.EntityFramework
{
    public class UiPathDatabaseInitializer: MigrateDatabaseToLatestVersion<UiPathDbContext, Configuration> 
    {
        public UiPathDatabaseInitializer()
        {
        }

        /// <summary>
        /// When true, the Entity Framework base class runs migrations on the connection of the
        /// context it is given rather than on one from configuration.
        /// </summary>
        public UiPathDatabaseInitializer(bool useSuppliedContext) : base(useSuppliedContext)
        {
        }

        public override void InitializeDatabase(UiPathDbContext context)
        {
            // This check comes first because everything below builds SqlConnection objects from
            // the context's connection string.
            if (context.Database.Connection is System.Data.SQLite.SQLiteConnection)
            {
                SqliteDatabase.CreateIfNew(context);
                return;
            }

            if (!context.Database.Exists())
            {
                SqlConnectionStringBuilder masterConnectionStringBuilder = new SqlConnectionStringBuilder(context.Database.Connection.ConnectionString);
                // A connection whose initial catalog does not exist yet cannot open, so the server
                // is reached through master instead.
                masterConnectionStringBuilder.InitialCatalog = "master";

                using (SqlConnection sqlConnection = new SqlConnection(masterConnectionStringBuilder.ConnectionString))
                {
                    sqlConnection.Open();
                    // The server quotes the name, because CREATE and ALTER DATABASE cannot take it
                    // as a parameter; for example, Orchestrator becomes [Orchestrator], and any ]
                    // inside the name is doubled.
                    var escaped = GetEscapedDatabaseName(sqlConnection, context.Database.Connection.Database);
                    CreateDatabase(escaped, sqlConnection);
                    AddDatabaseOptions(escaped, sqlConnection);
                    SqlConnection.ClearAllPools();
                    sqlConnection.Close();
                }
            }

            using (new SqlLock("UiPath.Orchestrator.Migration"))
            {
                base.InitializeDatabase(context);
            }
        }

        private static void AddDatabaseOptions(string databaseName, SqlConnection connection)
        {
            // With this option, reads at the read-committed level use row versions instead of
            // taking shared locks.
            using (SqlCommand command = new SqlCommand(string.Format("ALTER DATABASE {0} SET READ_COMMITTED_SNAPSHOT ON", databaseName), connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static void CreateDatabase(string databaseName, SqlConnection connection)
        {
            // CI_AS makes comparisons case-insensitive and accent-sensitive.
            using (SqlCommand command = new SqlCommand(string.Format("CREATE DATABASE {0} COLLATE Latin1_General_CI_AS", databaseName), connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static string GetEscapedDatabaseName(SqlConnection connection, string databaseName)
        {
            using (SqlCommand escaper = new SqlCommand("SELECT QUOTENAME(@name)", connection))
            {
                escaper.Parameters.AddWithValue("@name", databaseName);
                return escaper.ExecuteScalar().ToString();
            }
        }
    }
}

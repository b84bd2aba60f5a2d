using System.Data.Entity;
using System.Linq;
using System.Reflection;
using UiPath.Core.Resources;
using UiPath.Migrations;

namespace UiPath.EntityFramework
{
    /// <summary>
    /// SQLite runs no EF6 migrations: a new database gets the schema script shipped with the data
    /// layer (Sqlite/Schema.sql), then the migrations' seed.
    /// </summary>
    public static class SqliteDatabase
    {
        public static void CreateIfNew(UiPathDbContext context)
        {
            var isNew = context.Database
                .SqlQuery<long>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Users'")
                .Single() == 0;
            if (!isNew)
            {
                return;
            }

            var schema = ResourceUtils.GetTextEmbeddedResource("UiPath.Sqlite.Schema.sql", Assembly.GetExecutingAssembly());
            context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, schema);
            new Configuration().SeedDatabase(context);
        }
    }
}

using System.Data.Entity;
using UiPath.EntityFramework;

namespace UiPath.Migrations.Factory
{
    public class UiPathDbContextFactory : UiPathContextFactory<UiPathDbContext>
    {
        public void InitializeDatabase()
        {
            // Passing true makes the migrator use the context being initialized rather than
            // building its own from configuration.
            Database.SetInitializer(new UiPathDatabaseInitializer(true));

            // Creating the context triggers the initializer.
            using (Create())
            {
            }
        }
    }
}

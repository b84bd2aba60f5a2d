/*
 * Installs UiPathDatabaseInitializer as the global initializer and then makes it run on a context
 * built from the default connection string.
 */
using System.Data.Entity;
using UiPath.EntityFramework;

namespace UiPath.Migrations.Factory
{
    public class UiPathDbContextFactory : UiPathContextFactory<UiPathDbContext>
    {
        public void InitializeDatabase()
        {
            Database.SetInitializer(new UiPathDatabaseInitializer(true));

            // Initializing the context's database runs the initializer.
            using (var context = Create())
            {
                // Passing false runs the initializer only if it has not already run for this
                // context type in the current app domain.
                context.Database.Initialize(false);
            }
        }
    }
}

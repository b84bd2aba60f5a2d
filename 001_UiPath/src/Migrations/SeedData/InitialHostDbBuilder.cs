/*
 * Runs the host seed steps in order: editions, languages, host role and user, and default
 * settings. It then creates the host-level default roles.
 */
using UiPath.EntityFramework;
using EntityFramework.DynamicFilters;

namespace UiPath.Migrations.SeedData
{
    /// <summary>
    /// Adds initial data to host database.
    /// </summary>
    public class InitialHostDbBuilder
    {
        private readonly UiPathDbContext _context;

        public InitialHostDbBuilder(UiPathDbContext context)
        {
            _context = context;
        }

        public void Create()
        {
            // Filters are turned off so existence checks also see rows the dynamic filters would
            // hide.
            _context.DisableAllFilters();

            new DefaultEditionsCreator(_context).Create();
            new DefaultLanguagesCreator(_context).Create();
            new HostRoleAndUserCreator(_context).Create();
            new DefaultSettingsCreator(_context).Create();

            // A null tenant id makes these roles and permissions belong to the host.
            new RolesCreator(_context, null).CreateDefaultRoles();
        }
    }
}

/*
 * Finds or creates the tenant named "Default" and gives it a LoggingIndex setting. Create returns
 * the tenant's Id for the other seed builders. Both steps check first, so repeated runs add
 * nothing new.
 */
using UiPath.EntityFramework;
using System.Linq;
using UiPath.Core.Model.Users;
using UiPath.Core.Model.MultiTenancy;
using Abp.Configuration;

namespace UiPath.Migrations.SeedData
{
    /// <summary>
    /// Inserts initial data to host as needed.
    /// </summary>
    public class DefaultTenantCreator
    {
        private readonly UiPathDbContext _context;

        public DefaultTenantCreator(UiPathDbContext context)
        {
            _context = context;
        }

        public int Create()
        {
            // The tenant must exist and have an Id before its settings can refer to it.
            var defaultTenantId = CreateTenant();

            CreateSettings(defaultTenantId);

            return defaultTenantId;
        }

        private int CreateTenant()
        {
            //Default tenant

            var defaultTenant = _context.Tenants.FirstOrDefault(t => t.TenancyName == "Default");
            // The lookup is by tenancy name, so a second seed run reuses the existing tenant.
            if (defaultTenant == null)
            {
                defaultTenant = new UiTenant { TenancyName = "Default", Name = "Default" };

                _context.Tenants.Add(defaultTenant);
                // Saving makes the database assign the Id that this method returns.
                _context.SaveChanges();
            }

            return defaultTenant.Id;
        }

        private void CreateSettings(int tenantId)
        {
            // Unlike DefaultSettingsCreator, this check does not filter on UserId.
            if (_context.Settings.FirstOrDefault(s => s.Name == "LoggingIndex" && s.TenantId == tenantId) == null)
            {
                _context.Settings.Add(new Setting
                {
                    TenantId = tenantId,
                    Name = "LoggingIndex",
                    Value = "Default".ToLower(),
                });
                _context.SaveChanges();
            }
        }
    }
}

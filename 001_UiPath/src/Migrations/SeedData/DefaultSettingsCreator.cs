/*
 * Adds the default host-level mail, language and execution settings, but only those that are
 * missing.
 */
using Abp.Configuration;
using System.Linq;
using UiPath.EntityFramework;

namespace UiPath.Migrations.SeedData
{
    public class DefaultSettingsCreator
    {
        private readonly UiPathDbContext _context;

        public DefaultSettingsCreator(UiPathDbContext context)
        {
            _context = context;
        }

        public void Create()
        {
            AddSettingIfNotExists("Abp.Net.Mail.DefaultFromAddress", "admin@mydomain.com");
            AddSettingIfNotExists("Abp.Net.Mail.DefaultFromDisplayName", "mydomain.com mailer");
            AddSettingIfNotExists("Abp.Localization.DefaultLanguageName", "en");
            // "{}" stores an empty JSON object as the starting global execution settings.
            AddSettingIfNotExists("GlobalExecutionSettings", "{}");
        }

        /// <summary>
        /// A setting counts as existing only on an exact name and tenant match with no user. The
        /// tenantId defaults to null, which makes these host settings. Each add is saved at once,
        /// so a later run finds it and skips it.
        /// </summary>
        private void AddSettingIfNotExists(string name, string value, int? tenantId = null)
        {
            if (_context.Settings.Any(s => s.Name == name && s.TenantId == tenantId && s.UserId == null))
                return;

            _context.Settings.Add(new Setting(tenantId, null, name, value));
            _context.SaveChanges();
        }
    }
}

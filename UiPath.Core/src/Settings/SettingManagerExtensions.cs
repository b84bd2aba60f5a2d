/*
 * Reads the current values of a settings collection from an ABP setting manager, for one tenant or
 * for the application.
 */
using System.Collections.Generic;
using System.Linq;
using Abp.Configuration;
using Abp.Threading;

namespace UiPath.Core.Settings
{
    public static class SettingsCollectionExtensions
    {
        /// <summary>
        /// The collection's settings as the tenant sees them (the application's without a tenant).
        /// </summary>
        public static IEnumerable<ISettingValue> GetSettings(this ISettingManager settingManager, ISettingsCollection collection, int? tenantId)
        {
            // Each name is read synchronously through AsyncHelper.RunSync, and ToList runs the
            // reads here, not later when the caller walks the result. A null tenant id reads the
            // application's values.
            return collection.GetKeys().Select(name => (ISettingValue)new SettingValueObject(name,
                tenantId.HasValue
                    ? AsyncHelper.RunSync(() => settingManager.GetSettingValueForTenantAsync(name, tenantId.Value))
                    : AsyncHelper.RunSync(() => settingManager.GetSettingValueForApplicationAsync(name)))).ToList();
        }
    }
}

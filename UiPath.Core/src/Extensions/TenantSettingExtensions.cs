/*
 * Reads settings synchronously through the framework's async setting manager. A tenant id selects
 * the tenant's value; without one, the application's value is read.
 */
using Abp.Configuration;
using Abp.Threading;

namespace UiPath.Core.Extensions
{
    public static class TenantSettingExtensions
    {
        /// <summary>
        /// The setting as the tenant sees it, the application's value without a tenant.
        /// </summary>
        public static string GetSettingValue(this ISettingManager settingManager, string name, int? tenantId)
        {
            return tenantId.HasValue
                ? AsyncHelper.RunSync(() => settingManager.GetSettingValueForTenantAsync(name, tenantId.Value))
                : AsyncHelper.RunSync(() => settingManager.GetSettingValueForApplicationAsync(name));
        }

        /// <summary>
        /// Converts the text with the invariant culture, so "30" read as int gives 30. A null value
        /// or text that does not parse throws.
        /// </summary>
        public static T GetSettingValue<T>(this ISettingManager settingManager, string name, int? tenantId)
            where T : struct
        {
            return (T)System.Convert.ChangeType(settingManager.GetSettingValue(name, tenantId), typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Decides whether a license is available, first from the machine license file and then from the
 * user's own license file read under impersonation. Each check runs through `TryCatch`, so an
 * exception is traced and counts as no license. License bytes are handed in memory to a Boon
 * license provider, and the license is accepted only when its registration is active and its
 * version control is not restricted.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UiPath.Core.Licensing;
using UiPath.Licensing;
using UiPath.Licensing.Boon;
using UiPath.Licensing.Library.Core;
using UiPath.Licensing.Library.Extended;
using UiPath.Service.Api;
using UiPath.Service.Core;
using UiPath.Service.Logging;
using UiPath.Shared;

namespace UiPath.Service
{
    public class LocalLicenseService : ILocalLicenseService
    {
        private readonly ILicenseProviderFactory _providerFactory = new LicenseProviderFactory();
        private readonly ILicenseLibraryLogger _logger = new LoggerWrapper();

        public async Task<bool> HasLicense(ImpersonableIdentity identity)
        {
            // The user check runs only when no machine license was found.
            var hasLicense = await TryCatch(HasMachineLicense);
            if (!hasLicense)
            {
                hasLicense = await TryCatch(() => HasUserLicense(identity));
            }

            return hasLicense;
        }

        private async Task<bool> HasMachineLicense()
        {
            var machineLicensePath = LocationProvider.MachineLicensePath;
            if (!File.Exists(machineLicensePath))
                return false;

            return await HasBoonLicense(File.ReadAllBytes(machineLicensePath));
        }

        /// <summary>
        /// A null identity means no user license, without any file access.
        /// </summary>
        private async Task<bool> HasUserLicense(ImpersonableIdentity identity = null)
        {
            if (identity == null)
                return false;

            byte[] licenseData = null;
            string userName = null;
            var licenseRelativePath = LocationProvider.UserLicenseAppDataRelativePath;
            // The path and user name are read while impersonating, so `ApplicationData` and
            // `UserName` resolve to the impersonated user and not to the service account.
            identity.Impersonate(() =>
            {
                var userLicensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), licenseRelativePath);
                if (File.Exists(userLicensePath))
                {
                    userName = Environment.UserName;
                    licenseData = File.ReadAllBytes(userLicensePath);
                }
            });

            // `userName` is set only when the file exists, so it also tells whether `licenseData`
            // was read.
            if (userName == null)
                return false;

            return await HasBoonLicense(licenseData, userName);
        }

        private async Task<bool> HasBoonLicense(byte[] licenseData, string userName = null)
        {
            // For the machine license, `userName` stays null; for a user license, it carries the
            // impersonated user's name.
            var tenantConfig = new TenantConfig
            {
                LicensePersistService = new LicenseBlob(licenseData),
                Logger = _logger,
                UserName = userName
            };

            var provider = await _providerFactory.CreateAsync(tenantConfig);

            var registrationState = await provider.GetRegistrationStateAsync();
            // An inactive registration rejects the license before its summary is read.
            if (!registrationState.IsActiveState())
                return false;

            var summary = await provider.GetLicenseSummaryAsync();

            var isVersionRestricted = LicenseService.IsControlVersionRestricted(summary.VersionControl);
            return !isVersionRestricted;
        }

        /// <summary>
        /// Read-only, in-memory source of the license bytes for the provider. Saving is refused
        /// with `NotSupportedException`.
        /// </summary>
        private class LicenseBlob : ILicensePersistService
        {
            readonly byte[] _licenseData;

            public LicenseBlob(byte[] licenseData)
            {
                _licenseData = licenseData;
            }

            Task<byte[]> ILicensePersistService.LoadLicenseDataAsync()
            {
                return Task.FromResult(_licenseData);
            }

            async Task ILicensePersistService.SaveLicenseDataAsync(byte[] rawData, LicenseStorageType type)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Any exception is traced and mapped to `false`. For example, an unreadable license file
        /// counts as no license instead of making `HasLicense` fail.
        /// </summary>
        private static async Task<bool> TryCatch(Func<Task<bool>> action)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                ex.Trace();
                return false;
            }
        }
    }
}

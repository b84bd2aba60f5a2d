/*
 * Holds the running build's version, build date and edition, and raises EditionChanged whenever
 * the edition is recomputed. RefreshInfo derives all of them at once, while a license update
 * recomputes only the edition.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using UiPath.Core.Licensing;
using UiPath.Shared;

namespace UiPath.Workflow
{
    public class SystemInfoService : ISystemInfoService
    {
        private readonly Workflow.Services.Interfaces.IOrchestratorLicensingService _orchestratorLicensingService;
        public System.Version CurrentVersion { get; private set; }
        public string CurrentVersionWithPrereleaseTags { get; private set; }
        public DateTime BuildDate { get; private set; }
        public Workflow.Edition Edition { get; private set; }
        public event EventHandler EditionChanged;

        public SystemInfoService(Services.Interfaces.IOrchestratorLicensingService orchestratorLicensingService)
        {
            _orchestratorLicensingService = orchestratorLicensingService;
            // The first refresh runs before anyone can subscribe to EditionChanged, and the
            // license handler is attached only after it.
            RefreshInfo();
            License.LicenseUpdated += License_LicenseUpdated;
        }

        public void RefreshInfo()
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            var version = info.FileVersion;

            // new Version throws if the file version is missing or not in
            // major.minor[.build[.revision]] form.
            CurrentVersion = new System.Version(version);
            CurrentVersionWithPrereleaseTags = Assembly.GetExecutingAssembly().GetVersionWithPrereleaseTag();
            BuildDate = Assembly.GetExecutingAssembly().GetLinkerTime();
            // Orchestrator licensing takes precedence: Enterprise when it reports licensed,
            // otherwise Registered or Community from the local license.
            if (_orchestratorLicensingService != null && _orchestratorLicensingService.IsLicensed)
            {
                Edition = Workflow.Edition.Enterprise;
            }
            else
            {
                Edition = License.Registered ? Workflow.Edition.Registered : Workflow.Edition.Community;
            }
            // Raised on every refresh, even when the edition did not change.
            EditionChanged?.Invoke(this, new EventArgs());
        }

        private void License_LicenseUpdated(object sender, EventArgs e)
        {
            // Uses only the local license, not the orchestrator service, so an Enterprise edition
            // becomes Registered or Community here until RefreshInfo runs again.
            Edition = License.Registered ? Workflow.Edition.Registered : Workflow.Edition.Community;
            EditionChanged?.Invoke(this, e);
        }
    }
}

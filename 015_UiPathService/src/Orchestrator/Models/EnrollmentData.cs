/*
 * Holds a license key and an Orchestrator address as two plain settable strings, with no behavior.
 */
namespace UiPath.Service.Orchestrator.Models
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class EnrollmentData
    {
        #region Public properties

        public string LicenseKey { get; set; }

        public string OrchestratorUrl { get; set; }

        #endregion
    }
}

/*
 * Contract for acquiring an Orchestrator license. The overload that takes an email returns whether
 * acquisition succeeded.
 */
namespace UiPath.Workflow.Services.Interfaces
{
    public interface IOrchestratorLicensingService
    {
        bool CanAcquire { get; }
        bool IsLicensed { get; }
        void Initialize();
        void AcquireLicense();
        bool AcquireLicense(string email);
    }
}

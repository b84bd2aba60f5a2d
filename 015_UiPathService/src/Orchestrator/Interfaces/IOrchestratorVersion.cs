/*
 * Groups read-only flags for optional Orchestrator features such as batch logs, job-state
 * submission and concurrent licensing.
 */
namespace UiPath.Service.Orchestrator.Interfaces
{
    public interface IOrchestratorVersion
    {
        bool SignalRClientPerRobot { get; }
        bool EnforceLicenseVerification { get; }
        bool SubmitJobStateAvailable { get; }
        bool SubmitBatchLogs { get; }
        bool ConcurrentLicensingAvailable { get; }
    }
}

/*
 * Lists job states, from pending and running through stopping to faulted, successful or canceled.
 */
namespace UiPath.Service.Orchestrator.Models
{
    public enum JobState
    {
        Pending,
        Running,
        Stopping,
        ForceStopping,
        Faulted,
        Successful,
        Canceled,
    }
}

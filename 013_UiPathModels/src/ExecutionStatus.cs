/*
 * States a job execution can report, from missing or not started through running to finished,
 * faulted or stopped, numbered from zero in order.
 */
namespace UiPath.Models
{
    public enum ExecutionStatus
    {
        JobMissing,
        NotStarted,
        Processing,
        Cancelling,
        Cancelled,
        Error,
        Finished,
        Pending,
        Loading,
        Running,
        Stopping,
        Canceled,
        Faulted,
        Successful,
        Stopped,
        Killed,
        Completed
    }
}

/*
 * Exit codes for an execution: success is zero and unknown error is minus one.
 */
namespace UiPath.Models
{
    public enum ExecutionExitCode
    {
        Success = 0,
        UnknownError = -1,
        ForceStop = 1001,
        Canceled = 1002
    }
}

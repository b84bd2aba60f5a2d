using UiPath.Models;

namespace UiPath.Service.Utils
{
    public static class ExecutionStatusExtensions
    {
        /// <summary>
        /// True once a job can no longer change: it ended, failed or was stopped.
        /// </summary>
        public static bool IsFinalState(this ExecutionStatus status)
        {
            switch (status)
            {
                case ExecutionStatus.Stopped:
                case ExecutionStatus.Faulted:
                case ExecutionStatus.Killed:
                case ExecutionStatus.Canceled:
                case ExecutionStatus.Successful:
                case ExecutionStatus.Completed:
                    return true;
                default:
                    return false;
            }
        }
    }
}

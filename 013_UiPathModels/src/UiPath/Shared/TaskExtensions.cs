using System.Threading.Tasks;

namespace UiPath.Shared
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Observes the task's exception so that a faulted fire-and-forget task is not reported.
        /// </summary>
        public static Task IgnoreExceptions(this Task task)
        {
            return task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

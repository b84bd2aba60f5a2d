/*
 * A single shared finished task for methods with nothing to await.
 */
using System.Threading.Tasks;

namespace UiPath.Core.Helpers
{
    public static class TaskHelpers
    {
        public static Task CompletedTask { get; } = Task.FromResult(0);
    }
}

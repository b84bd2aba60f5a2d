/*
 * Contract for objects that register their commands and can unregister them again.
 */
namespace UiPath.Workflow.ViewModels
{
    public interface ICommandProvider
    {
        void RegisterCommands();

        void UnregisterCommands();
    }
}

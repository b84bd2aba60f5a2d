/*
 * Callback signature for focus notifications, which carries only the sender.
 */
namespace UiPath.Workflow.ViewModels
{
    public delegate void FocusEventHandler(object sender);
}

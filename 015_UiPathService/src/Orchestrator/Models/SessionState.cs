/*
 * Lists session availability states; Available is the default value 0.
 */
namespace UiPath.Service.Orchestrator.Models
{
    public enum SessionState
    {
        Available,
        Busy,
        Offline,
        Unknown
    }
}

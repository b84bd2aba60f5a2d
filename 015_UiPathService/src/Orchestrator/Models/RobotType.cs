/*
 * Lists robot kinds; NonProduction comes first, so it is the default value 0.
 */
namespace UiPath.Service.Orchestrator.Models
{
    public enum RobotType
    {
        NonProduction,
        Attended,
        Unattended,
        Development,
    }
}

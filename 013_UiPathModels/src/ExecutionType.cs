/*
 * Kinds of execution: interactive, process, or autonomous robot.
 */
namespace UiPath.Models
{
    public enum ExecutionType
    {
        Interactive,
        Process,
        AutonomousRobot
    }
}

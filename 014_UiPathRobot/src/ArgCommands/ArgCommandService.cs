/*
 * Declares the single required --service switch, which BootstrapManager dispatches to
 * DoAction_Service.
 */
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    [ArgCommand("Service command")]
    public class ArgCommandService : ArgCommandBase
    {
        [ArgOption("service", Required = true, HelpText = "Start UiPath Robot service in user mode")]
        public bool Service { get; set; } = false;
    }
}

/*
 * Declares the single required --restart switch, which BootstrapManager dispatches to
 * DoAction_Restart.
 */
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    [ArgCommand("Restart command")]
    public class ArgCommandRestart : ArgCommandBase
    {
        [ArgOption("restart", Required = true, HelpText = "Restart UiPath Robot as Windows service")]
        public bool Restart { get; set; } = false;
    }
}

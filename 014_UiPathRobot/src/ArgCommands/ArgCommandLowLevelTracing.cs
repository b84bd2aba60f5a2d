/*
 * Declares the switches that turn low level tracing on or off. The two deny each other, so giving
 * both fails validation before DoAction_LowLevelTracing can run.
 */
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    [ArgCommand("Enable/Disable low level tracing",
        HelpText = "--enableLowLevel | --disableLowLevel")]
    public class ArgCommandLowLevelTracing : ArgCommandBase
    {
        [ArgOption("enableLowLevel", DenyIfSet = nameof(DisableLowLevelTracing), HelpText = "Enable low level tracing")]
        public bool EnableLowLevelTracing { get; set; } = false;

        [ArgOption("disableLowLevel", DenyIfSet = nameof(EnableLowLevelTracing), HelpText = "Disable low level tracing")]
        public bool DisableLowLevelTracing { get; set; } = false;
    }
}

/*
 * Declares the switches that acquire or release the robot license. Each denies the other, so
 * passing both fails validation with a "Cannot use" message.
 */
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    [ArgCommand("Licensing commands",
        HelpText = "--acquireLicense | --releaseLicense")]
    public class ArgCommandLicense : ArgCommandBase
    {
        [ArgOption("acquireLicense", DenyIfSet = nameof(ReleaseLicense), HelpText = "Acquire robot license from Orchestrator")]
        public bool AcquireLicense { get; set; } = false;

        [ArgOption("releaseLicense", DenyIfSet = nameof(AcquireLicense), HelpText = "Release robot license from Orchestrator")]
        public bool ReleaseLicense { get; set; } = false;
    }
}

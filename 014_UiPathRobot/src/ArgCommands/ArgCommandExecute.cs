/*
 * Declares the options for running a workflow, which ArgCommandBase.Validate checks. Either -file
 * or -instanceId is required, and --process may not be combined with -instanceId. The short forms
 * -f and -i are registered alongside -file and -input.
 */
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    [ArgCommand("Execution commands",
        HelpText = "-file <file_path> [-input <input_params>] [--monitor] [--rdp]",
        SamplesText = new[] {
            "-file \"C:\\UiPath\\Project\\Main.xaml\"",
            "-file \"C:\\UiPath\\Project\\Main.xaml\" -input \"{'inArg':'value'}\" --rdp"
        })]
    public class ArgCommandExecute : ArgCommandBase
    {
        [ArgOption('f', "file", RequiredIfNotSet = nameof(InstanceId), HelpText = "Workflow execution file")]
        public string JobFile { get; set; }

        // -instanceId has no HelpText, so it is left out of the generated help listing, though it
        // is still parsed.
        [ArgOption("instanceId", RequiredIfNotSet = nameof(JobFile))]
        public string InstanceId { get; set; }

        [ArgOption('i', "input", HelpText = "Dictionary of input parameters in JSON format")]
        public string InputArguments { get; set; }

        [ArgOption("monitor", HelpText = "Monitor the current Windows session for disconnect event")]
        public bool Monitored { get; set; } = false;

        [ArgOption("rdp", HelpText = "Create interactive Windows session using RDP")]
        public bool UseRDP { get; set; } = false;

        [ArgOption("process", DenyIfSet = nameof(InstanceId))]
        public bool AsProcess { get; set; } = false;
    }
}

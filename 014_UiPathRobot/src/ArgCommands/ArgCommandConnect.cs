/*
 * Declares the options for connecting to and disconnecting from the server, which
 * ArgCommandBase.Validate checks after parsing. At least one of --connect or --disconnect must
 * appear. -url and -key must be given together, and -connectionString cannot be combined with
 * -url.
 */
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    [ArgCommand("Connect to server commands",
        HelpText = "--connect [-url <server_url> -key <robot_key>] | [-connectionString <connection_string>]\n  --disconnect",
        SamplesText = new[] {
            "--connect -url https://orchestrator.example/ -key 00000000-0000-0000-0000-000000000000",
            "--connect -connectionString https://orchestrator.example/api/robotsservice/GetConnectionData?tenantId=1",
            "--disconnect"
        })]
    public class ArgCommandConnect : ArgCommandBase
    {
        [ArgOption("connect", RequiredIfNotSet = nameof(Disconnect), HelpText = "If used alone, it opens the Settings dialog")]
        public bool Connect { get; set; } = false;

        [ArgOption("disconnect", RequiredIfNotSet = nameof(Connect), HelpText = "Disconnect from server")]
        public bool Disconnect { get; set; } = false;

        // -url and -key each name the other in RequiredIfSet, so giving only -url fails with
        // "'-key' is required when '-url' is set!".
        [ArgOption("url", RequiredIfSet = nameof(LicenseKey), HelpText = "Set URL used to connect to server")]
        public string UiPathServerUrl { get; set; }

        [ArgOption("key", RequiredIfSet = nameof(UiPathServerUrl), HelpText = "Set RobotKey used to connect to server")]
        public string LicenseKey { get; set; }

        // DenyIfSet is checked only when -connectionString is non-empty. -connectionString with
        // only -key still fails, because -key then requires -url.
        [ArgOption("connectionString", DenyIfSet = nameof(UiPathServerUrl), HelpText = "Set the connection string for automatic deployment")]
        public string ConnectionString { get; set; }
    }
}

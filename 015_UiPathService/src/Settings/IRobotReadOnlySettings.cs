/*
 * Exposes robot configuration for reading only: feed and server URLs, tracing options, console
 * login, display resolution and a connection string. GetExecutionSettings returns settings as a
 * dictionary of names to values.
 */
using System.Collections.Generic;
using System.Security;

namespace UiPath.Service.Settings
{
    public interface IRobotReadOnlySettings
    {
        string NuGetApiKey { get; }
        string NuGetServerUrl { get; }
        string ActivitiesFeed { get; }
        string UiPathServerUrl { get; }
        string TracingLevel { get; }
        bool LowLevelTracing { get; }
        bool LoginToConsole { get; }
        int ResolutionWidth { get; }
        int ResolutionHeight { get; }
        int ResolutionDepth { get; }
        string ConnectionString { get; }

        Dictionary<string, object> GetExecutionSettings();
    }
}

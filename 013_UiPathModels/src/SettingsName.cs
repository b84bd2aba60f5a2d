/*
 * Names of settings covering package feeds, server URLs, robot key, connection string, tracing,
 * console login and screen resolution.
 */
namespace UiPath.Models
{
    public enum SettingsName
    {
        NuGetApiKey,
        NuGetServerUrl,
        ActivitiesFeed,
        UiPathServerUrl,
        LowLevelTracing,
        RobotKey,
        ConnectionString,
        TracingLevel,
        LoginToConsole,
        ResolutionWidth,
        ResolutionHeight,
        ResolutionDepth,
        ServerUrl,
        ServerNugetUrl
    }
}

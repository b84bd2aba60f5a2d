/*
 * Names of execution settings such as tracing, session, screen resolution, logging, provisioning
 * and retry options.
 */
namespace UiPath.Models
{
    public enum ExecSetting
    {
        TracingLevel,
        KeepSessionConnected,
        LoginToConsole,
        SkipRDPRights,
        ResolutionWidth,
        ResolutionHeight,
        ResolutionDepth,
        LogLevel,
        DisableSaveLogInServer,
        IsProvisionMode,
        RetryNumber,
        RetryInterval,
        RobotLogSize
    }
}

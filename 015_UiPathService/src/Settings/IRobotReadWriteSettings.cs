/*
 * Adds setters to the read-only settings and is internal, so code outside this assembly sees only
 * IRobotReadOnlySettings. Each property is redeclared with new, so writes need a reference of this
 * interface type. RobotKey is declared only here.
 */
using System.Security;
using UiPath.Models;

namespace UiPath.Service.Settings
{
    internal interface IRobotReadWriteSettings : IRobotReadOnlySettings
    {
        new string NuGetApiKey { get; set; }
        new string NuGetServerUrl { get; set; }
        new string ActivitiesFeed { get; set; }
        new string UiPathServerUrl { get; set; }
        new string TracingLevel { get; set; }
        new bool LowLevelTracing { get; set; }
        string RobotKey { get; set; }
        new bool LoginToConsole { get; set; }
        new int ResolutionWidth { get; set; }
        new int ResolutionHeight { get; set; }
        new int ResolutionDepth { get; set; }
        new string ConnectionString { get; set; }

        /// <summary>
        /// Settings are addressed by SettingsName with untyped object values, so callers must cast
        /// what GetSettingValue returns.
        /// </summary>
        void SetSettingValue(SettingsName settingName, object value);
        object GetSettingValue(SettingsName settingName);
        void SetSecure(bool secure);
        void Initialize();
    }
}

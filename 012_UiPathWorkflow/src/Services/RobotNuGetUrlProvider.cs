using UiPath.Models;
using UiPath.Project;

namespace UiPath.Workflow.Services
{
    /// <summary>
    /// The feeds publishing and activity packages use: the robot's settings of the same names,
    /// read through the robot service on each use.
    /// </summary>
    public class RobotNuGetUrlProvider : INuGetUrlProvider
    {
        public string NuGetServerUrl => GetSetting(SettingsName.NuGetServerUrl);
        public string NuGetApiKey => GetSetting(SettingsName.NuGetApiKey);
        public string ActivitiesFeed => GetSetting(SettingsName.ActivitiesFeed);

        private static string GetSetting(SettingsName name) => ServiceFactory.Instance.GetDuplexProxy(null).GetSettingValue(name) as string;
    }
}

/*
 * Groups the workflow and activity package feed settings; each Url and ApiKey maps to an
 * appSettings key and a Web Deploy parameter name. The constructor creates both sections so the
 * provider's reflection pass has objects to fill before it may null them.
 */
using System;

namespace UiPath.Migration.Parameters
{
    public class NuGetParameters
    {
        /// <summary>
        /// The Parameters attribute makes the provider recurse into this object when reading and
        /// writing.
        /// </summary>
        [Parameters]
        public WorkflowsNuGetServerSettings Workflows { get; set; }

        [Parameters]
        public ActivitiesNuGetServerSettings Activities { get; set; }

        public NuGetParameters()
        {
            Workflows = new WorkflowsNuGetServerSettings();
            Activities = new ActivitiesNuGetServerSettings();
        }

        /// <summary>
        /// Returns a new random GUID in its 36-character hyphenated form on each call.
        /// </summary>
        public static string GenerateApiKey()
        {
            return Guid.NewGuid().ToString();
        }
    }

    public class WorkflowsNuGetServerSettings
    {
        [AppSetting("NuGet.Packages.Path")]
        [WebDeployParameter("PackagesPath")]
        public string Url { get; set; }

        [AppSetting("NuGet.Packages.ApiKey")]
        [WebDeployParameter("apiKey")]
        public string ApiKey { get; set; }
    }

    public class ActivitiesNuGetServerSettings
    {
        [AppSetting("NuGet.Activities.Path")]
        [WebDeployParameter("ActivitiesPackagesPath")]
        public string Url { get; set; }

        [AppSetting("NuGet.Activities.ApiKey")]
        [WebDeployParameter("activitiesApiKey")]
        public string ApiKey { get; set; }
    }
}

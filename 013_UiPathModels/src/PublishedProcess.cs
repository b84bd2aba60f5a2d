/*
 * Data holder for a published process; RobotKey is read and written under the JSON name
 * ActivationKey, and the other properties keep their own names.
 */
using System;
using Newtonsoft.Json;

namespace UiPath.Models
{
    public class PublishedProcess
    {
        [JsonProperty(PropertyName = "ActivationKey")]
        public string RobotKey { get; set; }

        public string ProcessName { get; set; }

        public Guid ProcessKey { get; set; }

        public string PackageId { get; set; }
        public string PackageVersion { get; set; }

        public bool IsInstalled { get; set; }
    }
}

/*
 * Describes a process published to a robot. Newtonsoft writes RobotKey as "ActivationKey" and
 * ReleaseKey as "ProcessKey".
 */
using Newtonsoft.Json;
using System;

namespace UiPath.Application.Dto
{
    public class PublishedProcess
    {
        [JsonProperty(PropertyName = "ActivationKey")]
        public string RobotKey { get; set; }
        public string ProcessName { get; set; }
        [JsonProperty(PropertyName = "ProcessKey")]
        public Guid ReleaseKey { get; set; }
        public string PackageId { get; set; }
        public string PackageVersion { get; set; }
    }
}

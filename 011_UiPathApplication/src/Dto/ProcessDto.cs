/*
 * Carries a process's title, version, key, description, publish time, and flags for whether it is
 * the latest version and is active, along with an older version string, keyed by a string id.
 */
using System;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Dto
{
    public class ProcessDto : EntityDto<string>
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string Key { get; set; }
        public string Description { get; set; }
        public DateTime Published { get; set; }
        public bool IsLatestVersion { get; set; }
        public string OldVersion { get; set; }
        public bool IsActive { get; set; }

    }
}

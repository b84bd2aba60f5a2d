/*
 * A release as clients see and edit it: its process key and version, its environment by Id, by
 * name and as a nested DTO, and its current and past versions.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

namespace UiPath.Application.Dto.Releases
{
    public class ReleaseDto : EntityDto<long>
    {
        /// <summary>
        /// Key is optional but capped at 255 characters; ProcessKey, ProcessVersion and Name are
        /// required within 128, and Description allows 500.
        /// </summary>
        [StringLength(255)]
        public string Key { get; set; }

        [Required]
        [StringLength(128)]
        public string ProcessKey { get; set; }

        [Required]
        [StringLength(128)]
        public string ProcessVersion { get; set; }

        public bool IsLatestVersion { get; set; }

        public bool IsProcessDeleted { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        [Required]
        [StringLength(128)]
        public string Name { get; set; }

        /// <summary>
        /// EnvironmentId, EnvironmentName and Environment are set separately; nothing here keeps
        /// them in agreement.
        /// </summary>
        public long EnvironmentId { get; set; }

        public string EnvironmentName { get; set; }

        public EnvironmentDto Environment { get; set; }

        public ReleaseVersionDto CurrentVersion { get; set; }

        public IList<ReleaseVersionDto> ReleaseVersions { get; set; }
    }
}

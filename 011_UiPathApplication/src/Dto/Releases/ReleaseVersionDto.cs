/*
 * One version number of a release and when it was created; ReleaseId is nullable, so a version may
 * carry no release link.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Dto.Releases
{
    public class ReleaseVersionDto : EntityDto<long>
    {
        public long? ReleaseId { get; set; }

        public string VersionNumber { get; set; }

        public DateTime CreationTime { get; set; }
    }
}

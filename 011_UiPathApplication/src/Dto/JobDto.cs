/*
 * A job as returned to clients: its Id and Key, timing, state, source and info text, and the
 * nested robot and release DTOs.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Enums;
using UiPath.Application.Dto.Releases;

namespace UiPath.Application.Dto
{
    public class JobDto : EntityDto<long>
    {
        public Guid Key { get; set; }

        /// <summary>
        /// StartTime and EndTime are nullable, so a job without them leaves them null.
        /// </summary>
        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public JobState State { get; set; }

        public string Source { get; set; }

        public string Info { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? BatchExecutionKey { get; set; }

        public RobotDto Robot { get; set; }

        public ReleaseDto Release { get; set; }
    }
}

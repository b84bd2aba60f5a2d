/*
 * Reports a robot session: the robot with its license, its state, current job, reporting time,
 * info text and an unresponsive flag.
 */
using Abp.Application.Services.Dto;
using UiPath.Application.Dto.Robots;
using UiPath.Core.Enums;

using System;


namespace UiPath.Application.Dto
{
    public class SessionDto : EntityDto<long>
    {
        public RobotWithLicenseDto Robot { get; set; }

        public RobotState State { get; set; }

        public JobDto Job { get; set; }

        public DateTime ReportingTime { get; set; }

        public string Info { get; set; }

        public bool IsUnresponsive { get; set; }
    }
}

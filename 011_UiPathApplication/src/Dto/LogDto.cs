/*
 * Carries one log entry: its level, user identity, process, time, message, optional job key, raw
 * message and robot name. Five properties carry Reportable with indexes 1 to 5, and three of them
 * also give a Name that differs from the property name.
 */
using System;
using Abp.Application.Services.Dto;
using UiPath.Core.Enums;
using UiPath.Application.Reports;

namespace UiPath.Application.Dto
{
    public class LogDto : EntityDto<long>
    {
        [Reportable(Index = 2)]
        public LogLevel Level { get; set; }

        [Reportable(Name = "User", Index = 4)]
        public string WindowsIdentity { get; set; }

        [Reportable(Name = "Process", Index = 3)]
        public string ProcessName { get; set; }

        [Reportable(Name = "Time", Index = 1)]
        public DateTime TimeStamp { get; set; }

        [Reportable(Index = 5)]
        public string Message { get; set; }

        /// <summary>
        /// The key is nullable, so an entry need not belong to a job.
        /// </summary>
        public Guid? JobKey { get; set; }

        public string RawMessage { get; set; }

        public string RobotName { get; set; }
    }
}

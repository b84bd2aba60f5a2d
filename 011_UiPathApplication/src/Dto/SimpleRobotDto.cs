/*
 * A robot's editable fields: license key, machine, name, user, description, type, password, and
 * the environments it belongs to.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto
{
    public class SimpleRobotDto : EntityDto<long>
    {
        public string LicenseKey { get; set; }

        public string MachineName { get; set; }

        public string Name { get; set; }

        public string Username { get; set; }

        public string Description { get; set; }

        public RobotType Type { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// No initializer, so null unless set.
        /// </summary>
        public IEnumerable<EnvironmentDto> Environments { get; set; }
    }
}

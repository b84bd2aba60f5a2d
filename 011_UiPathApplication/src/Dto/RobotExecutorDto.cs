/*
 * A robot reduced to its Id, name, machine name and user name.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Dto
{
    public class RobotExecutorDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string MachineName { get; set; }

        public string Username { get; set; }
    }
}

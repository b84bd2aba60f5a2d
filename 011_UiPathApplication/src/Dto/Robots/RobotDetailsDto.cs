using Abp.Application.Services.Dto;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto.Robots
{
    /// <summary>
    /// A robot of a machine as the robot service lists them.
    /// </summary>
    public class RobotDetailsDto : EntityDto<long>
    {
        public string RobotKey { get; set; }

        public string MachineName { get; set; }

        public string RobotName { get; set; }

        public RobotType RobotType { get; set; }

        public string User { get; set; }

        public bool HasLicense { get; set; }
    }
}

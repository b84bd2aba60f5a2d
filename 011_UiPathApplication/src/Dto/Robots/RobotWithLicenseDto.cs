/*
 * Extends RobotDto with one extra property, the robot's license details.
 */
using System;
using System.Collections.Generic;
using UiPath.Application.Dto.License;

namespace UiPath.Application.Dto.Robots
{
    public class RobotWithLicenseDto : RobotDto
    {
        public RobotLicenseDto License { get; set; }
    }
}

/*
 * A request to start a release's process: the release by key, the strategy, robot Ids, a robot
 * count, and the job source.
 */
using System;
using System.Collections.Generic;
using UiPath.Core.Enums;

namespace UiPath.Application.Dto
{
    public class StartProcessDto
    {
        public string ReleaseKey { get; set; }

        public StartStrategies Strategy { get; set; }

        public IList<long> RobotIds { get; set; }

        public int NoOfRobots { get; set; }

        public JobSource Source { get; set; }
    }
}

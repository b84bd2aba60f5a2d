using System;
using System.Collections.Generic;
using UiPath.Core.Enums;

namespace UiPath.Core.Model
{
    /// <summary>
    /// A request to run a release: on all robots of its environment, on the robots named, or on
    /// a number of its robots.
    /// </summary>
    public class StartProcessArgs
    {
        public UiRelease Release { get; set; }

        public StartStrategies Strategy { get; set; }

        public IList<long> RobotIds { get; set; }

        public int NoOfRobots { get; set; }

        public JobSource Source { get; set; }

        public long? StartingScheduleId { get; set; }
    }
}

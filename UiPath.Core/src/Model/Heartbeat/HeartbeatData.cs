using System;
using Abp.Timing;
using UiPath.Core.Enums;

namespace UiPath.Core.Model.Heartbeat
{
    /// <summary>
    /// What a heartbeat needs to know of a robot, its session and the job it reports on, read in
    /// one query.
    /// </summary>
    public class HeartbeatData
    {
        public int TenantId { get; set; }

        public long OrganizationUnitId { get; set; }

        public long SessionId { get; set; }

        public long RobotId { get; set; }

        public string RobotName { get; set; }

        public RobotState RobotState { get; set; }

        public long? JobId { get; set; }

        public Guid? JobKey { get; set; }

        public DateTime? JobStartTime { get; set; }

        public DateTime? JobEndTime { get; set; }

        public string JobInfo { get; set; }

        public JobState? JobState { get; set; }

        public string ProcessKey { get; set; }

        /// <summary>
        /// Times read with raw SQL come back unspecified; they are given the clock's kind.
        /// </summary>
        public void Normalize()
        {
            if (JobStartTime.HasValue)
            {
                JobStartTime = Clock.Normalize(JobStartTime.Value);
            }

            if (JobEndTime.HasValue)
            {
                JobEndTime = Clock.Normalize(JobEndTime.Value);
            }
        }
    }
}

using System;

namespace UiPath.Core.BackgroundJobs.System
{
    /// <summary>
    /// A job the server itself runs on a cron trigger: its id, the trigger and the job's type name
    /// ("Full.Type.Name, Assembly").
    /// </summary>
    public class SystemJobDescriptor
    {
        public string Id { get; set; }

        public string CronTrigger { get; set; }

        public string JobTypeName { get; set; }

        public Type GetJobType() => Type.GetType(JobTypeName, true);
    }
}

/*
 * Runs ABP Quartz background jobs without ever running two instances of the same job key at once.
 */
using Abp.Quartz.Quartz;
using Quartz;

namespace UiPath.Abp.Quartz.Jobs
{
    [DisallowConcurrentExecution]
    public class AbpQuartzJob : QuartzBackgroundJob
    {
    }
}

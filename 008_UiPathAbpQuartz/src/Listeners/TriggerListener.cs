/*
 * Logs trigger fire, completion and misfire events, and raises an alert when the trigger of a
 * process schedule misfires. Each callback resolves its logger, and for misfires a
 * ProcessSchedulesManager, from the static container and releases them in finally; exceptions are
 * logged and swallowed, and every callback returns a completed task. Misfires are split by job
 * group: jobs in the Quartz DEFAULT group are matched to a process schedule by ExternalJobKey,
 * while others, such as the internal system group, are only logged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Castle.Core.Logging;
using Quartz;
using Quartz.Listener;
using UiPath.Core.Alerts.Model;
using UiPath.Core.Extensions;
using UiPath.Core.Model;
using UiPath.Core.Services;
using UiPath.Core.Services.Alerts;
using UiPath.Abp.Quartz.Resources;
using UiPath.Core;

namespace UiPath.Abp.Quartz.Listeners
{
    public class TriggerListener : TriggerListenerSupport, ITransientDependency
    {
        /// <summary>
        /// Quartz's listener manager identifies trigger listeners by this name.
        /// </summary>
        public override string Name => "Orchestrator trigger listener";

        public override Task TriggerComplete(ITrigger trigger, IJobExecutionContext context,
            SchedulerInstruction triggerInstructionCode, CancellationToken cancellationToken = default(CancellationToken))
        {
            ILogger logger = null;
            try
            {
                logger = IocManager.Instance.Resolve<ILogger>();

                // Logs at debug level the job name, the trigger description and the instruction
                // the scheduler returned for this fire.
                logger.DebugFormat(LogTmpl.TriggerComplete, trigger.JobKey.Name, trigger.Description, triggerInstructionCode.ToString());
            }
            catch (Exception exc)
            {
                logger?.Error("Error in trigger complete listener", exc);
            }
            finally
            {
                IocManager.Instance.Release(logger);
            }
            return Task.FromResult(0);
        }

        public override Task TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            ILogger logger = null;
            try
            {
                logger = IocManager.Instance.Resolve<ILogger>();
                logger.DebugFormat(LogTmpl.TriggerFired, trigger.JobKey.Name, trigger.Description);
            }
            catch (Exception exc)
            {
                logger?.Error("Error in trigger fired listener");
                logger?.Error(exc);
            }
            finally
            {
                IocManager.Instance.Release(logger);
            }
            return Task.FromResult(0);
        }

        [UnitOfWork]
        public override Task TriggerMisfired(ITrigger trigger, CancellationToken cancellationToken = default(CancellationToken))
        {
            ILogger logger = null;
            ProcessSchedulesManager schedulesManager = null;
            try
            {
                string group = trigger.JobKey.Group;
                string strName = trigger.JobKey.Name;
                logger = IocManager.Instance.Resolve<ILogger>();

                schedulesManager = IocManager.Instance.Resolve<ProcessSchedulesManager>();
                // A null result means no process schedule owns this job, because the job lies
                // outside the DEFAULT group or no schedule has its key.
                var processSchedule = this.GetSchedule(trigger, schedulesManager);
                if (processSchedule != null)
                {
                    // ExternalJobId joins group and name; for example, group DEFAULT and name abc
                    // give DEFAULT_abc.
                    var notificationData = new BackgroundJobNotificationData {
                        ExternalJobId = $"{group}_{strName}",
                        ScheduleId = processSchedule.Id,
                        ScheduleName = processSchedule.Name,
                        ReleaseName = processSchedule.Release.Name
                    };
                    logger.Error(
                        string.Format(LogTmpl.StartProcessTriggerMisfired, trigger.Description, processSchedule.Name, strName));
                    // Tenant and organization unit are copied into locals, so the background task
                    // below captures plain values and the prepared notification rather than the
                    // schedule entity.
                    int tenantId = processSchedule.TenantId;
                    long organizationUnitId = processSchedule.OrganizationUnitId;
#pragma warning disable 4014
                    // Publishing runs on the thread pool without being awaited, so the listener
                    // returns at once. An exception there does not reach the catch below, and the
                    // alerts manager is released when publishing ends.
                    Task.Run(async () =>
#pragma warning restore 4014
                    {
                        AlertsManager alertsManager = null;
                        try
                        {
                            alertsManager = IocManager.Instance.Resolve<AlertsManager>();
                            await alertsManager.PublishAsync(notificationData, tenantId, organizationUnitId);
                        }
                        finally
                        {
                            IocManager.Instance.Release(alertsManager);
                        }
                    });
                }
                else
                {
                    logger.Error(
                        string.Format(LogTmpl.SystemTriggerMisfired, trigger.Description, strName));
                }
                base.TriggerMisfired(trigger);
            }
            catch (Exception exc)
            {
                logger?.Error("TriggerMisfired error", exc);
            }
            finally
            {
                IocManager.Instance.Release(schedulesManager);
                IocManager.Instance.Release(logger);
            }
            return Task.FromResult(0);
        }

        private UiProcessSchedule GetSchedule(ITrigger trigger, ProcessSchedulesManager schedulesManager)
        {
            UiProcessSchedule result = null;
            // Jobs created with a name only land in the Quartz DEFAULT group, as
            // QuartzRecurringJobManager.AddJob does. System jobs use another group, so they are
            // never matched here.
            if (trigger.JobKey.Group == "DEFAULT")
            {
                // With a null manager the result stays null; otherwise it is the first schedule
                // whose ExternalJobKey equals the job name, or null if there is none.
                result = schedulesManager?.FindAll().Where(s => s.ExternalJobKey == trigger.JobKey.Name).FirstOrDefault();
            }
            return result;
        }
    }
}

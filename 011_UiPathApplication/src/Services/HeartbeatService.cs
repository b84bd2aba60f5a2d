/*
 * Processes robot heartbeats in two directions: it records the robot and job states they report,
 * and it answers each robot with a command to run. UpdateStatesAsync stamps a whole batch with one
 * reporting time. It handles each heartbeat in its own new unit of work, so a failing heartbeat is
 * logged and the rest still run. Each unit persists the new states and releases a disconnected
 * robot's license, and robot and job notifications are published after it completes.
 * GetCommandsAsync resolves the tenant, license key and machine of the reporting robots, then
 * builds one command for every robot sharing that license key and machine name. It acquires
 * licenses for pending or running jobs when needed and falls back to a NoneCommand when command
 * building fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.UI;
using Newtonsoft.Json;
using UiPath.Application.Dto.Factory;
using UiPath.Application.Dto.RobotService;
using UiPath.Application.Interfaces;
using UiPath.Core;
using UiPath.Core.Alerts.Model;
using UiPath.Core.Enums;
using UiPath.Core.Extensions;
using UiPath.Core.Logging;
using UiPath.Core.Model;
using UiPath.Core.Model.Commands;
using UiPath.Core.Model.Heartbeat;
using UiPath.Core.Services;
using UiPath.Core.Services.Alerts;
using UiPath.Core.Services.Commands;
using UiPath.Core.Services.Licenses;
using UiPath.Core.Settings;

namespace UiPath.Application.Services
{

    public class HeartbeatService : UiPathAppServiceBase, IHeartbeatService
    {
        /// <summary>
        /// The injected managers are the class's only state; every method works through them and
        /// the ambient unit of work.
        /// </summary>
        private readonly HeartbeatManager _heartbeatManager;
        private readonly RobotsManager _robotsManager;
        private readonly JobsManager _jobsManager;
        private readonly AlertsManager _alertsManager;
        private readonly CommandsManager _commandsManager;
        private readonly LicenseManager _licenseManager;
        private readonly SettingManager _settingManager;

        public HeartbeatService(HeartbeatManager heartbeatManager,
            RobotsManager robotsManager,
            JobsManager jobsManager,
            AlertsManager alertsManager,
            CommandsManager commandsManager,
            LicenseManager licenseManager, 
            SettingManager settingManager)
        {
            _heartbeatManager = heartbeatManager;
            _robotsManager = robotsManager;
            _jobsManager = jobsManager;
            _alertsManager = alertsManager;
            _commandsManager = commandsManager;
            _licenseManager = licenseManager;
            _settingManager = settingManager;
        }

        public async Task UpdateStatesAsync(IEnumerable<HeartbeatDto> heartbeats)
        {
            // The clock is read once, so every status, job update and notification from this batch
            // carries the same reporting time.
            var reportingTime = Abp.Timing.Clock.Now;
            foreach (var hbt in heartbeats)
            {
                try
                {
                    await UpdateStateAsync(hbt, reportingTime);
                }
                catch (Exception ex)
                {
                    // Catching per heartbeat keeps one bad heartbeat from aborting the remaining
                    // ones in the batch.
                    Logger.Error("Error updating job state:", ex);
                }
            }
        }

        /// <summary>
        /// Based on the robot key from the heartbeat received from the robot, will return the specific commands it needs to execute 
        /// </summary>
        /// <param name="hbts"></param>
        public async Task<IEnumerable<RobotCommand>> GetCommandsAsync(IEnumerable<HeartbeatDto> hbts)
        {
            // build robot key heartbeat map
            var robotKeyHearbeatMap = hbts.ToDictionary(
                x => x.RobotKey,
                x => x
            );

            // get robot target info
            var robotTargetInfo = await _robotsManager.GetRobotTargetDetailsByRobotKeysAsync(robotKeyHearbeatMap.Keys);
            // The dictionary built above throws if two heartbeats share a robot key, before this
            // point is reached. When no target details are found, the method returns null rather
            // than an empty list, so callers must handle null.
            if (robotTargetInfo == null)
            {
                // unable to find details for the robot with given key; nothing can be done
                return null;
            }

            // Setting the tenant on the current unit of work scopes the robot query below to the
            // target robot's tenant.
            UnitOfWorkManager.Current.SetTenantId(robotTargetInfo.TenantId);

            //get robots for the license key of the target robot
            // note: if needed can be optimized to query db only for specific robots
            var robots = _robotsManager
                .FindAll()
                .Where(rbt => rbt.LicenseKey == robotTargetInfo.LicenseKey
                        && rbt.MachineName.Equals(robotTargetInfo.MachineName, StringComparison.OrdinalIgnoreCase))
                .ToList(); 

            var commands = new List<RobotCommand>();
            
            // A robot matched by license key and machine name (case-insensitive) may have sent no
            // heartbeat in this batch. It still gets a command.
            foreach (var robot in robots)
            {
                // get robotheartbeat of robot
                var robotKey = robot.Key;
                // When the robot key is absent from the map, hbt stays null, and
                // GetCommandForRobotAsync then treats its state as neither Disconnected nor
                // Executing.
                robotKeyHearbeatMap.TryGetValue(robotKey, out var hbt);

                // get the command for the robot
                var cmd = await GetCommandForRobotAsync(robot, hbt);

                // add command to command list
                commands.Add(cmd);
            }

            return commands;
        }

        /// <summary>
        /// Execution settings are loaded before the try block, so a failure there propagates to
        /// GetCommandsAsync instead of becoming a NoneCommand. Every other path returns a filled
        /// command: NoneCommand when the robot is disconnected, has no unfinished job, or is
        /// executing while its job is still pending; otherwise the job state decides.
        /// </summary>
        private async Task<RobotCommand> GetCommandForRobotAsync(UiRobot robot, HeartbeatDto heartbeatDto)
        {
            var command = new RobotCommand()
            {
                RobotKey = robot.Key,
                RobotName = robot.Name,
                RobotType = robot.Type,
                Username = robot.UserName,
                ExecutionSettings = await GetExecutionSettingsForRobot(robot),
            };

            // This flag is true only when a license was newly acquired in this call, so the change
            // event in finally fires just for fresh acquisitions. The catch clears it again.
            var licenseAcquired = false;

            try
            {
                // disconnected robot: nothing to execute
                if (heartbeatDto?.RobotState == RobotState.Disconnected)
                {
                    command.Data = new NoneCommand();
                    return command;
                }

                // HasLicense is set before the job lookup, so "no job" responses still carry the
                // license status. The disconnected path leaves it at its default.
                command.HasLicense = await _licenseManager.HasLicenseAsync(robot.Id);

                var jobToExecute = await _jobsManager.GetJobNotInFinalStateForRobot(robot.Id);

                if (jobToExecute == null)
                {
                    command.Data = new NoneCommand();
                    return command;
                }

                // busy robot: the pending job has to wait
                if ((heartbeatDto?.RobotState == RobotState.Executing) &&
                    (jobToExecute.State == JobState.Pending))
                {
                    command.Data = new NoneCommand();
                    return command;
                }

                // The switch runs in its own transaction under the robot's tenant. Its work is
                // committed only when CompleteAsync is reached.
                using (var handle = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
                {
                    UnitOfWorkManager.Current.SetTenantId(robot.TenantId);

                    switch (jobToExecute.State)
                    {
                        case JobState.Pending:
                            // A pending job is dispatched only if the robot already holds a
                            // license or can acquire one now; otherwise the robot gets a
                            // NoneCommand and the job stays pending.
                            if (!command.HasLicense)
                            {
                                command.HasLicense = await _licenseManager.AcquireAsync(robot);
                                licenseAcquired = command.HasLicense;
                            }

                            if (command.HasLicense)
                            {
                                command.Data = await _commandsManager.GetCommandAsync(jobToExecute);
                                break;
                            }
                            command.Data = new NoneCommand();
                            break;
                        case JobState.Running:
                            if (!command.HasLicense)
                            {
                                command.HasLicense = await _licenseManager.AcquireAsync(robot);
                                licenseAcquired = command.HasLicense;
                            }
                            // This is an exact string comparison against the Guid's default
                            // formatting. If the heartbeat reports the running job's key, the
                            // robot is already running it and gets NoneCommand; a missing or
                            // different key causes the job's command to be sent again.
                            if (jobToExecute.Key.ToString() == heartbeatDto?.JobKey)
                            {
                                command.Data = new NoneCommand();
                            }
                            else
                            {
                                command.Data = await _commandsManager.GetCommandAsync(jobToExecute);
                            }
                            break;
                        // Any other job state gets the manager's command without a license check.
                        default:
                            command.Data = await _commandsManager.GetCommandAsync(jobToExecute);
                            break;
                    }
                    await handle.CompleteAsync();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from license acquisition or the commands manager, is
                // logged and turned into a NoneCommand so the robot still gets a response.
                Logger.Error(ex);
                licenseAcquired = false;
                command.Data = new NoneCommand();
            }
            finally
            {
                // Finally also runs on the early returns above, but licenseAcquired can only be
                // true after the switch has run.
                if (licenseAcquired)
                {
                    // trigger license change event so that the license update will be pushed to the robot 
                    _licenseManager.TriggerLicenseChangeEvent(robot, true);
                }
            }

            return command;
        }

        /// <summary>
        /// Process updates from the robot on the job, heartbeat
        /// </summary>
        private async Task UpdateStateAsync(HeartbeatDto heartbeat, DateTime reportingTime)
        {
            // A missing or unparsable job key leaves jobKey at default(Guid), and processing
            // continues with that value.
            Guid.TryParse(heartbeat.JobKey, out var jobKey);

            // Both status models are built from the heartbeat before any database work, stamped
            // with the batch's reporting time.
            var robotStatus = ModelFactory.CreateModelFor(heartbeat, reportingTime);

            var jobStatus = ModelFactory.CreateModelForJob(heartbeat, reportingTime);

            HeartbeatData heartbeatData;
            UiJob jobUpdate;

            using (var handle = UnitOfWorkManager.Begin(TransactionScopeOption.RequiresNew))
            {
                heartbeatData = await _heartbeatManager.GetHeartbeatDataAsync(heartbeat.RobotKey, jobKey);
                // Returning here disposes the unit of work without completing it and skips both
                // notifications.
                if (heartbeatData == null) 
                {
                    return;
                }

                // set tenant for log events/notifications
                UnitOfWorkManager.Current.SetTenantId(heartbeatData.TenantId);
                // Tenant and organization unit are set on both the unit of work and the log
                // context, so persisted changes, log events and notifications share the same
                // scope.
                UnitOfWorkManager.Current.SetOrganizationUnitId(heartbeatData.OrganizationUnitId);
                LogContext.SetTenantId(heartbeatData.TenantId);
                LogContext.SetOrganizationUnitId(heartbeatData.OrganizationUnitId);

                // The job update model may be null; the notification step checks this before
                // sending.
                jobUpdate = _jobsManager.GetJobUpdateModel(heartbeatData, jobStatus);
                
                await _heartbeatManager.UpdateStatesAsync(heartbeatData, robotStatus, jobUpdate);

                // Licenses are released only for a reported Disconnected state. The change event
                // is raised only when ReleaseAsync reports a release.
                if (robotStatus.RobotState == RobotState.Disconnected)
                {
                    // only release license for a disconnected robot
                    UiRobot robot = await _robotsManager.GetByKeyAsync(robotStatus.RobotKey);

                    if (robot != null)
                    {
                        if (await _licenseManager.ReleaseAsync(robot))
                        {
                            _licenseManager.TriggerLicenseChangeEvent(robot, false);
                        }
                    }
                }
                
                await handle.CompleteAsync();
            }

            // Notifications go out after the transaction has completed and outside it. Each sender
            // catches and logs its own errors, so a publishing failure cannot undo the persisted
            // state.
            await SendSessionNotifications(heartbeatData, robotStatus, heartbeatData.TenantId, heartbeatData.OrganizationUnitId);
            if (jobUpdate != null)
            {
                await SendJobNotifications(heartbeatData, jobUpdate, reportingTime, heartbeatData.TenantId, heartbeatData.OrganizationUnitId);
            }
        }

        /// <summary>
        /// The tenant's global settings JSON forms the base, and the robot's own settings are
        /// merged into it. With no global setting, executionSettings stays null, the robot settings
        /// are ignored, and null is returned.
        /// </summary>
        private async Task<Dictionary<string, object>> GetExecutionSettingsForRobot(UiRobot robot)
        {
            // get execution settings
            ExecutionSettingsValues executionSettings = null;

            // try get global settings
            string globalSettings = await _settingManager.GetSettingValueForTenantAsync(
                "GlobalExecutionSettings", robot.TenantId);
            if (globalSettings != null)
            {
                var setting = JsonConvert.DeserializeObject<Dictionary<string, object>>(globalSettings);
                executionSettings = new ExecutionSettingsValues(setting);
            }


            // get robot specific settings
            var robotExecutionSettings = string.IsNullOrWhiteSpace(robot.ExecutionSettingsData) ? null : JsonConvert.DeserializeObject<ExecutionSettingsValues>(robot.ExecutionSettingsData);
            if (robotExecutionSettings != null)
            {
                // The null-conditional call means robot-specific values are applied only when
                // global settings exist.
                executionSettings?.MergeWith(robotExecutionSettings.DynamicProperties);
            }

            return executionSettings?.DynamicProperties;
        }

        /// <summary>
        /// Notifies only on a transition. Example: reported Disconnected gives a notification;
        /// stored Disconnected then reported Idle (a reconnect) gives one with state Idle; stored
        /// Executing then reported Idle gives null.
        /// </summary>
        private RobotStatusNotification GetSessionNotification(HeartbeatData heartbeatData, RobotStatus robotStatus)
        {
            // check if notification is needed
            if (robotStatus.RobotState == RobotState.Disconnected
                    || (heartbeatData.RobotState == RobotState.Disconnected
                            && robotStatus.RobotState == RobotState.Idle)) // note: the robot can go from a disconnected state to idle because it reconnects
            {
                return new RobotStatusNotification()
                {
                    RobotId = heartbeatData.RobotId,
                    RobotName = heartbeatData.RobotName,
                    State = robotStatus.RobotState,
                    ReportingTime = robotStatus.ReportingTime
                };
            }

            return null;
        }

        /// <summary>
        /// Example: a stored job state of Pending with an update to Running gives a notification,
        /// while Running to Running gives null; Faulted or Stopped always notify once the heartbeat
        /// data has a job id.
        /// </summary>
        private JobStatusNotificationData GetJobNotification(HeartbeatData heartbeatData, UiJob updatedJob, DateTime reportingTime)
        {
            // should not send notifications for jobs that never began to run on a robot (FromQueue jobs not picked up by any robot)
            if (heartbeatData.JobId.HasValue == false)
            {
                return null;
            }

            // job reaching a final state is best for reporting
            // additional... the job going to executing... ideally this notification should not be sent from a device "not connected"
            if (updatedJob.State == JobState.Faulted ||
                    updatedJob.State == JobState.Stopped ||
                    (heartbeatData.JobState == JobState.Pending && updatedJob.State == JobState.Running))
            {
                return new JobStatusNotificationData()
                {
                    RobotName = heartbeatData.RobotName,
                    RobotId = heartbeatData.RobotId,
                    JobId = heartbeatData.JobId.Value,
                    State = updatedJob.State,
                    ProcessName = heartbeatData.ProcessKey,
                    ReportingTime = reportingTime,
                    Info = updatedJob.Info
                };
            }
            return null;
        }

        /// <summary>
        /// Tenant and organization unit are passed explicitly because publishing happens after the
        /// unit of work that set them has ended.
        /// </summary>
        private async Task SendSessionNotifications( HeartbeatData heartbeatData, RobotStatus robotStatus,
                                                                    int tenantId, long organizationUnitId)
        {
            try
            {
                // send notifications for robot becoming disconnected
                var notification = GetSessionNotification(heartbeatData, robotStatus);
                if (notification != null)
                {
                    await _alertsManager.PublishAsync(notification, tenantId, organizationUnitId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error creating robot state notification", ex);
            }
        }

        /// <summary>
        /// Mirrors SendSessionNotifications for job changes. It is called only with a non-null job
        /// update.
        /// </summary>
        private async Task SendJobNotifications(HeartbeatData heartbeatData, UiJob updatedJob, DateTime reportingTime,
                                                                    int tenantId, long organizationUnitId)
        {
            try
            {
                // send notifications for job change to not running
                var notification = GetJobNotification(heartbeatData, updatedJob, reportingTime);
                if (notification != null)
                {
                    await _alertsManager.PublishAsync(notification, tenantId, organizationUnitId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error creating job state notification", ex);
            }
        }
    }
}

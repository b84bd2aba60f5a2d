/*
 * Keeps the pool of robots that jobs can run on and answers robot and licence messages. Robots
 * added by AddRobotMsg are keyed by robot key and move between Available and Busy as TryTake and
 * ReturnToPool hand them out. When none are registered, each take builds a fresh local robot for
 * the caller, and that robot is never tracked. Status replies pair each pooled robot with a
 * top-level job from Jobs. Licence messages resolve the calling client to its own robot before
 * calling the licence manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiPath.Models;
using UiPath.Service.Licenses;
using UiPath.Service.Orchestrator.Models;
using UiPath.Service.Settings;
using static UiPath.Service.Messages.Remote;
using static UiPath.Service.Messages.Robot;

namespace UiPath.Service.Core
{
    internal class Robot : IRobot
    {
        public Robot(RobotDetails details, bool isLocalRobot)
        {
            Details = details;
            IsLocalRobot = isLocalRobot;
        }

        /// <summary>
        /// The key and user name are read through Details, so replacing Details changes what they
        /// return.
        /// </summary>
        public Guid Key => Details.RobotKey;
        /// <summary>
        /// Only TryTake and ReturnToPool change this here, and only for pooled robots.
        /// </summary>
        public RobotState State { get; set; }
        public bool IsLocalRobot { get; }
        public string UserName => Details.User;
        public RobotDetails Details { get; set; }
    }

    /// <summary>
    /// The robots of this machine: those the server maps here while connected, and the local robot
    /// of whoever runs a job while not. A server robot runs one job at a time; the local one runs
    /// any number. Also answers the server licence messages for them.
    /// </summary>
    internal class RobotManager : BaseHandlerImpl, IRobotProvider
    {
        private readonly ILicenseManager _licenseManager;
        private readonly IRobotReadWriteSettings _settings;
        private readonly Dictionary<Guid, Robot> _robots = new Dictionary<Guid, Robot>();

        public RobotManager(IMessageDispatcher dispatcher, ILicenseManager licenseManager, IRobotReadWriteSettings settings)
        {
            _licenseManager = licenseManager;
            _settings = settings;
            dispatcher.RegisterHandler(this);
        }

        /// <summary>
        /// Set once the job manager exists; the robot statuses read their jobs from it.
        /// </summary>
        public IJobCollection Jobs { get; set; }

        public IEnumerable<IRobot> ListRobots() => _robots.Values.ToList();

        public IRobot TryTake(Guid robotKey, UserIdentity identity)
        {
            // An empty pool means no server robots, so a new local robot is returned and no state
            // is changed.
            if (_robots.Count == 0)
            {
                return LocalRobot(identity);
            }
            // Only Available robots qualify. A non-empty key must match exactly; otherwise the
            // first robot whose user matches the identity is chosen, with a missing user compared
            // as an empty name. Null comes back when nothing matches.
            var robot = _robots.Values.Where(r => r.State == RobotState.Available)
                .FirstOrDefault(r => robotKey != Guid.Empty ? r.Key == robotKey : identity.IsEqual(r.UserName ?? string.Empty));
            if (robot != null)
            {
                // Marking the robot Busy keeps it from being taken again until ReturnToPool.
                robot.State = RobotState.Busy;
            }
            return robot;
        }

        public void ReturnToPool(IRobot robot)
        {
            // Local robots are not in the pool, so returning one does nothing.
            if (robot is Robot r && !r.IsLocalRobot)
            {
                r.State = RobotState.Available;
            }
        }

        private IRobot LocalRobot(UserIdentity identity)
        {
            // A missing or unparsable key leaves Guid.Empty. Each call builds a new robot object,
            // and all of them share the same key.
            Guid.TryParse(_settings.RobotKey, out var key);
            return new Robot(new RobotDetails { RobotKey = key, User = identity.Name, RobotName = Environment.MachineName, HasLicense = false }, true);
        }

        /// <summary>
        /// The caller's own robot: the server robot of its user, else its local robot.
        /// </summary>
        private IRobot RobotOf(System.Security.Principal.WindowsIdentity caller)
        {
            var identity = new UserIdentity(caller?.Name ?? Environment.UserName);
            // The match ignores robot state, so a busy server robot is still the caller's robot.
            return _robots.Values.FirstOrDefault(r => identity.IsEqual(r.UserName ?? string.Empty)) ?? LocalRobot(identity);
        }

        private Task OnAddRobot(IMessage message, CancellationToken ct)
        {
            var details = ((AddRobotMsg)message).Value;
            // Adding an existing key throws instead of replacing, so the robot's current state is
            // kept.
            if (_robots.ContainsKey(details.RobotKey))
            {
                throw new InvalidOperationException($"Robot {details.RobotKey} already exists");
            }
            _robots[details.RobotKey] = new Robot(details, false);
            Trace.TraceInformation($"Robot {details.RobotName} ({details.RobotKey}) added for {details.User}");
            return Task.FromResult(0);
        }

        private Task OnUpdateRobot(IMessage message, CancellationToken ct)
        {
            var details = ((UpdateRobotMsg)message).Value;
            if (!_robots.TryGetValue(details.RobotKey, out var robot))
            {
                throw new InvalidOperationException($"Robot {details.RobotKey} not found");
            }
            // Replacing Details keeps the robot's State.
            robot.Details = details;
            return Task.FromResult(0);
        }

        private Task OnDeleteRobots(IMessage message, CancellationToken ct)
        {
            foreach (var key in ((DeleteRobotsMsg)message).Value)
            {
                // Unknown keys are skipped. A job running on a removed robot still holds its own
                // reference to it.
                if (_robots.Remove(key))
                {
                    Trace.TraceInformation($"Robot {key} removed");
                }
            }
            return Task.FromResult(0);
        }

        private Task OnRobotsStatus(IMessage message, CancellationToken ct)
        {
            var jobs = new List<IJob>();
            // Jobs stays null until it is set, and then every robot reports no job.
            var top = Jobs?.GetTopLevelJobs();
            while (top != null && top.MoveNext())
            {
                jobs.Add(top.Current);
            }
            ((RobotsStatusMsg)message).Response = _robots.Values.Select(r =>
            {
                // Matched by reference, so only a job holding this same Robot instance counts;
                // jobs on local robots never match a pooled one.
                var job = jobs.FirstOrDefault(j => j.Robot == r);
                return new RobotStatus
                {
                    RobotKey = r.Key,
                    RobotState = r.State,
                    JobState = job?.Status ?? ExecutionStatus.Successful,
                    JobId = job?.Id ?? Guid.Empty,
                    ProcessKey = job?.JobDefinition.ProcessKey ?? Guid.Empty,
                    RobotName = r.Details.RobotName,
                    UserName = r.UserName,
                    HasLicense = r.Details.HasLicense
                };
            }).ToList();
            return Task.FromResult(0);
        }

        private async Task OnAcquireServerLicense(IMessage message, CancellationToken ct)
        {
            var msg = (AcquireServerLicenseMsg)message;
            var robot = RobotOf(msg.Identity);
            await _licenseManager.AcquireServerLicense(robot.Key, ct);
            // A nonzero value is also registered against the robot through RegisterProcForRelease,
            // which the release check below consults.
            if (msg.Value != 0)
            {
                _licenseManager.RegisterProcForRelease(robot.Key, msg.Value);
            }
        }

        private Task OnReleaseServerLicense(IMessage message, CancellationToken ct)
            => _licenseManager.ReleaseServerLicense(RobotOf(((ReleaseServerLicenseMsg)message).Identity).Key, ct);

        /// <summary>
        /// The server licence of a robot goes back once it runs no job and no process holds it.
        /// </summary>
        private async Task OnCheckLicenseForRelease(IMessage message, CancellationToken ct)
        {
            var robotKey = ((CheckLicenseForReleaseMsg)message).Value;
            // Nothing is released when server licensing is off, when a registration is still
            // pending for the key, or when the robot is busy. An unknown key skips only the busy
            // test.
            if (!_licenseManager.UseServerLicense || _licenseManager.HasRegisteredProcForRelease(robotKey)
                || (_robots.TryGetValue(robotKey, out var robot) && robot.State == RobotState.Busy))
            {
                return;
            }
            await _licenseManager.ReleaseServerLicense(robotKey, ct);
        }

        protected override void CreateRoutingTable(Dictionary<Type, Func<IMessage, CancellationToken, Task>> routingTable)
        {
            routingTable.Add(typeof(AddRobotMsg), OnAddRobot);
            routingTable.Add(typeof(UpdateRobotMsg), OnUpdateRobot);
            routingTable.Add(typeof(DeleteRobotsMsg), OnDeleteRobots);
            routingTable.Add(typeof(RobotsStatusMsg), OnRobotsStatus);
            routingTable.Add(typeof(AcquireServerLicenseMsg), OnAcquireServerLicense);
            routingTable.Add(typeof(ReleaseServerLicenseMsg), OnReleaseServerLicense);
            routingTable.Add(typeof(CheckLicenseForReleaseMsg), OnCheckLicenseForRelease);
        }
    }
}

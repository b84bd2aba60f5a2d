/*
 * Holds a license snapshot and decides whether saving a robot would exceed the license's per-type
 * robot limit. LicenseDto keeps three LicenseFields tables keyed by robot type, where each entry
 * pairs a count with the identifiers already holding a slot. IsRobotLimitExceeded first releases
 * the old robot's slot when editing, then reports a breach only when the robot's identifier is new
 * for its type and the defined count has reached the allowed count. The check changes
 * DefinedRobots as it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UiPath.Core;
using UiPath.Core.Enums;
using UiPath.Core.Extensions;

namespace UiPath.Application.Dto.License
{
    public class LicenseDto
    {
        public long ExpireDate { get; set; }

        public LicenseFields AllowedRobots { get; set; }

        public LicenseFields DefinedRobots { get; set; }
        public LicenseFields ConcurrentRobots { get; set; }

        public bool IsRegistered { get; set; }

        public bool Concurrent { get; set; }

        /// <summary>
        /// Worked out from ExpireDate, as Unix seconds, on every read; the empty setter throws away
        /// any assigned value.
        /// </summary>
        public bool IsExpired
        {
            get => ExpireDate < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            set { }
        }

        /// <summary>
        /// Pass oldRobot only when updating: its slot is released in DefinedRobots for good, so
        /// repeating the call for the same edit releases it again.
        /// </summary>
        public bool IsRobotLimitExceeded(RobotDto robot, RobotDto oldRobot = null)
        {
            if (oldRobot != null)
            {
                var oldRobotIdentifier = GetIdentifier(oldRobot);
                DefinedRobots.DecrementTypeCount(oldRobot.Type, oldRobotIdentifier);
            }
            
            var identifier = GetIdentifier(robot);
            // Example: an Unattended robot on machine M1, with M1 already listed, shares that slot
            // and returns false; on a new machine M2 with 5 defined and 5 allowed, 5 >= 5 returns
            // true.
            if (!DefinedRobots.HasRobotsWithIdentifier(robot.Type, identifier))
            {
                return DefinedRobots[robot.Type] >= AllowedRobots[robot.Type];
            }

            return false;
        }

        /// <summary>
        /// Robots of these two types are counted per machine, so several of them on one machine
        /// take a single slot.
        /// </summary>
        static bool IsGroupedByMachineName(RobotType robotType)
        {
            return robotType == RobotType.NonProduction || robotType == RobotType.Unattended;
        }

        static string GetIdentifier(RobotDto robot)
        {
            if (IsGroupedByMachineName(robot.Type))
            {
                return robot.MachineName;
            }

            // Other types are counted per user: a name containing a backslash is used as is,
            // otherwise it becomes user@machine, e.g. bob on M1 gives bob@M1.
            return robot.Username.Contains("\\") ? robot.Username : robot.Username + "@" + robot.MachineName;
        }

        public LicenseDto()
        {
            AllowedRobots = new LicenseFields();
            DefinedRobots = new LicenseFields();
            ConcurrentRobots = new LicenseFields();
            IsRegistered = false;
        }
    }

    public class RobotsLicenseFieldValue
    {
        /// <summary>
        /// Leaves Identifiers null, so it must be set before HasRobotsWithIdentifier or
        /// DecrementTypeCount reads this entry.
        /// </summary>
        public RobotsLicenseFieldValue()
        {
        }

        public RobotsLicenseFieldValue(long count)
        {
            Count = count;
            Identifiers = new List<string>();
        }

        public long Count { get; set; }
        public List<string> Identifiers { get; set; }
    }

    public class LicenseFields
    {
        /// <summary>
        /// The constructor gives every RobotType value an entry, so the indexer finds a key for any
        /// defined type.
        /// </summary>
        private readonly Dictionary<RobotType, RobotsLicenseFieldValue> _fields;

        public long Unattended
        {
            get => this[RobotType.Unattended];
            set => this[RobotType.Unattended] = value;
        }

        public long Attended
        {
            get => this[RobotType.Attended];
            set => this[RobotType.Attended] = value;
        }

        public long NonProduction
        {
            get => this[RobotType.NonProduction];
            set => this[RobotType.NonProduction] = value;
        }
        
        public long Development
        {
            get => this[RobotType.Development];
            set => this[RobotType.Development] = value;
        }

        public LicenseFields()
        {
            _fields = new Dictionary<RobotType, RobotsLicenseFieldValue>();
            foreach (var type in Enum.GetValues(typeof(RobotType)))
            {
                this[(RobotType) type] = 0;
            }
        }

        /// <summary>
        /// Setting a count replaces the whole entry, which also resets its identifier list to
        /// empty.
        /// </summary>
        public long this[RobotType index]
        {
            get => _fields[index].Count;
            set => _fields[index] = new RobotsLicenseFieldValue(value);
        }

        /// <summary>
        /// Stores the given object itself, identifiers included, unlike the indexer, which starts a
        /// fresh empty list.
        /// </summary>
        public void SetValue(RobotType type, RobotsLicenseFieldValue value)
        {
            _fields[type] = value;
        }

        public bool HasRobotsWithIdentifier(RobotType type, string identifier)
        {
            return _fields[type].Identifiers.Any(id => string.Equals(id, identifier, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With identifiers tracked, the count drops only when the last copy of the identifier
        /// goes: [a, a] becomes [a] with no change, then [] with count minus one. An identifier not
        /// in the list changes nothing.
        /// </summary>
        public void DecrementTypeCount(RobotType type, string identifier)
        {
            if (_fields[type].Identifiers.Any())
            {
                var id = _fields[type].Identifiers.FirstOrDefault(x => String.Equals(x, identifier, StringComparison.OrdinalIgnoreCase));

                if (id != null)
                {
                    _fields[type].Identifiers.Remove(id);

                    if (!_fields[type].Identifiers.Any(x => String.Equals(x, identifier, StringComparison.OrdinalIgnoreCase)))
                    {
                        _fields[type].Count -= 1;
                    }
                }
            }
            else
            {
                // With no identifiers to match against, every call lowers the count by one.
                _fields[type].Count -= 1;
            }
        }
    }

    public class RobotLicenseDto
    {
        public long RobotId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}

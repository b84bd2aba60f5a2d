using System;

namespace UiPath.Core.Model.License
{
    /// <summary>
    /// What an installed licence grants: robots per type, concurrency, expiry.
    /// </summary>
    public class LicenseModel
    {
        public int Attended { get; set; }

        public int Unattended { get; set; }

        public int Dev { get; set; }

        public int Free { get; set; }

        public bool Concurrent { get; set; }

        public bool Unregistred { get; set; }

        public bool IsRegistered => !Unregistred;

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public long ExpireDate { get; set; }

        public bool IsExpired => ExpireDate < DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public bool IsRobotLimitExceeded { get; set; }
    }

    /// <summary>
    /// A robot holding a licence and the robot's type.
    /// </summary>
    public class RobotLicenseInfo
    {
        public long RobotId { get; set; }

        public UiPath.Core.Enums.RobotType RobotType { get; set; }
    }
}

using Abp.Events.Bus;

namespace UiPath.Core.Services.Licenses
{
    /// <summary>
    /// A robot got or lost its licence; the robot is told at its next call.
    /// </summary>
    public class RobotLicenseChangedEventData : EventData
    {
        public long RobotId { get; set; }

        public int TenantId { get; set; }

        public bool HasLicense { get; set; }
    }
}

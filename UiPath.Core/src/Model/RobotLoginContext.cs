namespace UiPath.Core.Model
{
    /// <summary>
    /// Who a robot is when it calls the server: its tenant, organization unit and user.
    /// </summary>
    public class RobotLoginContext
    {
        public long RobotId { get; set; }

        public string RobotKey { get; set; }

        public string LicenseKey { get; set; }

        public string MachineName { get; set; }

        public int? TenantId { get; set; }

        public long? OrganizationUnitId { get; set; }

        public string UserName { get; set; }
    }
}

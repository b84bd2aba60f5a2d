/*
 * Texts as expression-bodied static properties that return fixed English literals: component
 * formats for audit entries, and action phrases that fill their middle slot.
 */
namespace UiPath.Application.Resources
{
    /// <summary>
    /// The application services' texts (English). The audit components are formats of the user
    /// name, the action text and the entity's display name.
    /// </summary>
    public static class ResourcesCommon
    {
        /// <summary>
        /// string.Format(Audit_Robots, "admin", Audit_UserDeleted, "R1") gives "admin deleted robot
        /// R1"; every component format here follows the same user, action, entity order.
        /// </summary>
        public static string Audit_Assets => "{0} {1} asset {2}";

        public static string Audit_Comments => "{0} {1} comment {2}";

        public static string Audit_Environments => "{0} {1} environment {2}";

        public static string Audit_Jobs => "{0} {1} job {2}";

        public static string Audit_License => "{0} {1} license {2}";

        public static string Audit_OrganizationUnit => "{0} {1} organization unit {2}";

        public static string Audit_Packages => "{0} {1} package {2}";

        public static string Audit_Processes => "{0} {1} process {2}";

        public static string Audit_Queues => "{0} {1} queue {2}";

        public static string Audit_Robots => "{0} {1} robot {2}";

        public static string Audit_Roles => "{0} {1} role {2}";

        public static string Audit_Schedules => "{0} {1} schedule {2}";

        public static string Audit_Settings => "{0} {1} settings {2}";

        public static string Audit_Tenant => "{0} {1} tenant {2}";

        public static string Audit_Users => "{0} {1} user {2}";

        /// <summary>
        /// Only two format items, so a third argument is ignored by string.Format; "admin" with
        /// Audit_UserImportedUsers gives "admin imported users".
        /// </summary>
        public static string Audit_Users_Trimmed => "{0} {1}";

        /// <summary>
        /// Takes only the tenant name; with "Default" it reads "Tenant Default registered", with no
        /// user or action.
        /// </summary>
        public static string Audit_RegisteredTenant => "Tenant {0} registered";

        /// <summary>
        /// The action phrases contain no format items and go into the {1} slot; phrases ending in
        /// "of" or "with" run on into the entity, as in "admin changed the password of user X".
        /// </summary>
        public static string Audit_UserAssociated => "associated";

        public static string Audit_UserAssociatedOrganizationUnits => "associated organization units with";

        public static string Audit_UserAssociatedRobot => "associated robots with";

        public static string Audit_UserAssociatedUserRoles => "associated users with";

        public static string Audit_UserAssociatedUsers => "associated roles with";

        public static string Audit_UserChangedPassword => "changed the password of";

        public static string Audit_UserChangedStatus => "changed the status of";

        public static string Audit_UserCreated => "created";

        public static string Audit_UserDeleted => "deleted";

        public static string Audit_UserDisabled => "disabled";

        public static string Audit_UserEnabled => "enabled";

        public static string Audit_UserImportedUsers => "imported users";

        public static string Audit_UserRemovedVersions => "removed versions of";

        public static string Audit_UserSetActive => "activated";

        public static string Audit_UserSetDeactivated => "deactivated";

        public static string Audit_UserStarted => "started";

        public static string Audit_UserStopped => "stopped";

        public static string Audit_UserUpdated => "updated";

        public static string Audit_UserUploaded => "uploaded";
    }
}

/*
 * Keeps the server's user-facing error texts as read-only properties that return constant strings.
 * Two of them are format strings whose {0} placeholder the caller fills in, for example through
 * string.Format.
 */
namespace UiPath.Core.Resources
{
    /// <summary>
    /// The server's error messages to the user (English).
    /// </summary>
    public static class ErrorMessages
    {
        public static string Auth_ConfirmEmailFailed => "Confirm email failed.";

        public static string Auth_InvalidUser => "Invalid user.";

        public static string Auth_NotAuthorized => "Not authorized.";

        public static string Auth_ResetPasswordFailed => "Reset password failed.";

        public static string Auth_UserHasNoEmailAddress => "User has no email address.";

        public static string Auth_UserNotFound => "User not found.";

        /// <summary>
        /// This is a format string; {0} takes the entity that was not found.
        /// </summary>
        public static string EntityDoesNotExist => "The entity does not exist: {0}";

        /// <summary>
        /// This is a format string; {0} takes the resource that was refused.
        /// </summary>
        public static string ForbiddenResource => "Forbidden resource: {0}";

        public static string NoAvailableLicense => "No available license.";

        public static string OrganizationNotEditableForRobotUsers => "Organization not editable for robot users.";

        public static string SendMailFailure => "Send mail failure.";

        public static string UserOUsAreRequired => "User organization units are required.";

        public static string UserRolesAreRequired => "User roles are required.";
    }
}

/*
 * Each message is an expression-bodied static property, so every read returns the same English
 * literal and nothing can change it at run time. Texts containing {0} are composite formats and
 * need one argument through string.Format; the rest are used as they are.
 */
namespace UiPath.Application.Resources
{
    /// <summary>
    /// The application services' messages to the user (English).
    /// </summary>
    public static class Messages
    {
        public static string ActiveJobsRunning => "Active jobs running.";

        public static string AssetCannotBeDeletedChanged => "Asset cannot be deleted or changed.";

        /// <summary>
        /// AssetNameNotValid, AssetNotAvailableForRobot, EntityDoesNotExist, InvalidArgument and
        /// InvalidTimezone all end in ": {0}", so the argument lands after the colon, as in
        /// "Invalid argument: skip".
        /// </summary>
        public static string AssetNameNotValid => "Asset name not valid: {0}";

        public static string AssetNotAvailableForRobot => "Asset not available for robot: {0}";

        public static string BulkUpdateFailedGenericError => "Bulk update failed generic error.";

        public static string CannotDeleteAStaticRole => "Cannot delete a static role.";

        public static string CannotDeleteBusyRobot => "Cannot delete busy robot.";

        public static string CannotDeleteRobotWithPendingOrRunningJobs => "Cannot delete robot with pending or running jobs.";

        public static string CannotHaveEmptyUserName => "Cannot have empty user name.";

        public static string DomainCannotBeReached => "Domain cannot be reached.";

        public static string DomainNameCannotContainSpaces => "Domain name cannot contain spaces.";

        public static string EditRobotUserNotAllowed => "Edit robot user not allowed.";

        public static string EntityDoesNotExist => "The entity does not exist: {0}";

        public static string IncorrectPassword => "Incorrect password.";

        public static string InvalidArgument => "Invalid argument: {0}";

        public static string InvalidParameters => "Invalid parameters.";

        public static string InvalidQueueItemPropertyKey => "Invalid queue item property key.";

        public static string InvalidReviewableStatus => "Invalid reviewable status.";

        public static string InvalidRobotInfo => "Invalid robot info.";

        public static string InvalidTimezone => "Invalid time zone: {0}";

        public static string InvalidTrigger => "Invalid trigger.";

        public static string LicenseExpired => "License expired.";

        /// <summary>
        /// string.Format with 5 gives "The maximum number of 5 robots is already provisioned.";
        /// without formatting, the {0} shows literally.
        /// </summary>
        public static string MaxRobotsAlreadyProvisioned => "The maximum number of {0} robots is already provisioned.";

        public static string NewStatusNotApplicableUpdateError => "New status not applicable update error.";

        /// <summary>
        /// Has no format item and ends with a colon, so any list of robots has to be appended after
        /// it.
        /// </summary>
        public static string NonExistentRobots => "These robots do not exist:";

        /// <summary>
        /// Formatted with "zip", this gives "Only zip files are allowed."
        /// </summary>
        public static string OnlySomeExtensionsAllowed => "Only {0} files are allowed.";

        public static string OptimisticConcurrencyUpdateError => "The item was changed by someone else. Reload it and try again.";

        public static string OrganizationUnitIsRequired => "Organization unit is required.";

        public static string PackageIsRequired => "Package is required.";

        public static string PackageNotAvailableAnymore => "Package not available anymore.";

        public static string QueueItemInvalidStatusForProgressUpdate => "Queue item invalid status for progress update.";

        public static string QueueItemNotProcessedYet => "Queue item not processed yet.";

        public static string SinglePackageCanBeUploaded => "Single package can be uploaded.";

        public static string UnregisteredError => "Unregistered error.";

        /// <summary>
        /// Formatting with a permission name puts that name just before the final period.
        /// </summary>
        public static string UserWithPermissionNotExists => "No user has the permission {0}.";

        public static string UsernameRequiredIfPassSet => "The user name is required when a password is set.";

        public static string YourPasswordHere => "YourPasswordHere";
    }
}

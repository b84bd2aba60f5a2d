/*
 * Lists the registration and license states, from unregistered through licensed to activated.
 */
namespace UiPath.Workflow
{
    public enum RegistrationState
    {
        Unregistered,

        LicenseExpired,

        InCommunity,

        CommunityExpired,

        MaintenanceExpired,

        Licensed,

        Activated
    }
}

namespace UiPath
{
    public static class UiPathConsts
    {
        /// <summary>
        /// The cache of the robots' sign-in tickets, by robot key.
        /// </summary>
        public const string RobotAuthenticationTicketCacheName = "RobotAuthenticationTickets";
    }

    /// <summary>
    /// The product's edition: this build is never the community edition, so its licence must be
    /// registered.
    /// </summary>
    public static class EditionHelper
    {
        public static bool IsCommunityEdition => false;
    }
}

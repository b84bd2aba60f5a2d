namespace UiPath.Authorization
{
    /// <summary>
    /// Robots sign in through an external login of this provider; their user names end with
    /// "@" and the provider name.
    /// </summary>
    public static class UiPathAuthorizationProvider
    {
        public const string RobotProvider = "Robot";
    }
}

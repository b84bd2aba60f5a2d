namespace UiPath.Application.Resources
{
    /// <summary>
    /// The robot service's messages (English).
    /// </summary>
    public static class RobotsServiceMessages
    {
        public static string JobDoesNotExist => "The job does not exist.";
    }
}

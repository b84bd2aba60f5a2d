namespace UiPath.Project
{
    /// <summary>
    /// Holds the feed settings the host (the studio) supplies for publishing and activity packages.
    /// </summary>
    public static class NuGetUrlProvider
    {
        public static INuGetUrlProvider Instance { get; set; }
    }
}

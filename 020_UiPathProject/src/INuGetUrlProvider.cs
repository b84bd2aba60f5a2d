namespace UiPath.Project
{
    /// <summary>
    /// Supplies the feed settings used for publishing and for activity packages.
    /// </summary>
    public interface INuGetUrlProvider
    {
        /// <summary>
        /// Gets the NuGet Source.
        /// </summary>
        /// <value>
        /// The NuGet source.
        /// </value>
        string NuGetServerUrl { get; }

        /// <summary>
        /// Gets the nu get API key.
        /// </summary>
        /// <value>
        /// The nu get API key.
        /// </value>
        string NuGetApiKey { get; }

        /// <summary>
        /// Gets the activities feed.
        /// </summary>
        /// <value>
        /// The activities feed.
        /// </value>
        string ActivitiesFeed { get; }
    }
}

using System;
using UiPath.Core;
using UiPath.Models;

namespace UiPath.Service.Core
{
    public interface IRemoteCallback
    {
        /// <summary>
        /// topLevel tells a top-level job apart from its child jobs.
        /// </summary>
        void OnJobStatusUpdate(Guid jobKey, Guid releaseKey, bool topLevel, JobStatus jobStatus);

        /// <summary>
        /// Track was received
        /// </summary>
        /// <param name="jobKey">Job key</param>
        /// <param name="trackRecord">Serialized track record</param>
        /// <returns>Success</returns>
        bool OnTrackReceived(Guid jobKey, string trackRecord);

        /// <summary>
        /// Log message was received and is sent with this event.
        /// </summary>
        /// <param name="jobKey">Job key</param>
        /// <param name="LogMessage">Log message details.</param>
        void OnLog(Guid jobKey, Guid robotKey, string LogMessage);

        /// <summary>
        /// Packages in Nuget repository were updated
        /// </summary>
        void OnPackagesUpdated();

        /// <summary>
        /// Name used to tell this client apart from others.
        /// </summary>
        string ClientFriendlyName { get; }
    }
}

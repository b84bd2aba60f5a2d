using System;

namespace UiPath.Core.Model
{
    /// <summary>
    /// One version of a process package in the feed.
    /// </summary>
    public class UiProcess
    {
        /// <summary>
        /// The package id.
        /// </summary>
        public string Id { get; set; }

        public string Version { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public DateTimeOffset Published { get; set; }

        public bool IsLatestVersion { get; set; }

        /// <summary>
        /// True when a release uses the version.
        /// </summary>
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// A package id and one of its versions.
    /// </summary>
    public class UiFullProcessKey
    {
        public UiFullProcessKey()
        {
        }

        public UiFullProcessKey(string processKey, string version)
        {
            ProcessKey = processKey;
            Version = version;
        }

        public string ProcessKey { get; set; }

        public string Version { get; set; }
    }
}

/*
 * Exposes edition, version and build date, with an event for edition changes and a method to
 * reload the values.
 */
using System;

namespace UiPath.Workflow
{
    public interface ISystemInfoService
    {
        Edition Edition { get; }
        Version CurrentVersion { get; }
        string CurrentVersionWithPrereleaseTags { get; }

        DateTime BuildDate { get; }

        event EventHandler EditionChanged;

        void RefreshInfo();
    }
}

// Stands in for Squirrel.Windows (the installer and updater, not served): the install, update and
// uninstall events are read from the command line as Squirrel passes them; no update feed is
// reachable here, so no update is ever applied; shortcuts and taskbar pins are not kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Squirrel
{
    public enum ShortcutLocation { StartMenu = 1, Desktop = 2, Startup = 4, AppRoot = 8 }

    public class ReleaseEntry
    {
        public string Version { get; set; }
    }

    public class UpdateManager : IDisposable
    {
        public UpdateManager(string urlOrPath) => UpdateUrlOrPath = urlOrPath;

        public string UpdateUrlOrPath { get; }

        /// <summary>The folder above the running version's folder ("app-x.y.z").</summary>
        public string RootAppDirectory =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ".."));

        /// <summary>No update feed is reachable: there is nothing to apply.</summary>
        public Task<ReleaseEntry> UpdateApp(Action<int> progress = null) => Task.FromResult<ReleaseEntry>(null);

        public Dictionary<ShortcutLocation, Shell.ShellLink> GetShortcutsForExecutable(string exeName, ShortcutLocation locations) =>
            new Dictionary<ShortcutLocation, Shell.ShellLink>();

        public void RemoveShortcutForThisExe()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class SquirrelAwareApp
    {
        /// <summary>
        /// Runs the handler the first command-line argument names (--squirrel-install VERSION,
        /// --squirrel-updated VERSION, --squirrel-uninstall VERSION) and ends the process, as
        /// Squirrel does; any other start returns at once.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null, Action onFirstRun = null, string[] arguments = null)
        {
            var args = arguments ?? Environment.GetCommandLineArgs();
            var offset = arguments == null ? 1 : 0;
            if (args.Length < offset + 2 || !Version.TryParse(args[offset + 1], out var version))
                return;
            Action<Version> handler;
            switch (args[offset])
            {
                case "--squirrel-install": handler = onInitialInstall; break;
                case "--squirrel-updated": handler = onAppUpdate; break;
                case "--squirrel-obsolete": handler = onAppObsoleted; break;
                case "--squirrel-uninstall": handler = onAppUninstall; break;
                default: return;
            }
            handler?.Invoke(version);
            Environment.Exit(0);
        }
    }
}

namespace Squirrel.Shell
{
    public class ShellLink
    {
        public string ShortCutFile { get; set; }

        public void Save()
        {
        }
    }

    public static class TaskbarHelper
    {
        public static bool IsPinnedToTaskbar(string executable) => false;

        public static void UnpinFromTaskbar(string executable)
        {
        }
    }
}

/*
 * Ties the application to Squirrel installs: when an Update.exe sits one folder above the entry
 * assembly, the constructor builds an update manager for the configured channel and lets Squirrel
 * dispatch its install, update and uninstall events. The handlers manage the Start menu shortcut,
 * the per-user .xaml file association and leftover executables. AutoUpdateAsync later checks the
 * same channel and records whether an update was applied, which the bootstrapper reads on exit
 * through DidUpdate. Each step catches its exceptions and writes a trace warning.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using UiPath.Shared.Utilities;
using Splat;
using System.Diagnostics;

namespace UiPath.Workflow
{
    using UiPath.Core;
    using UiPath.Configuration;
    using Logging;
    using Microsoft.Win32;
    using Properties;
    using Squirrel;
    using Squirrel.Shell;

    public class UpdateService : IUpdateService
    {
        public UpdateService()
        {
            try
            {
                // Update.exe is looked for in the parent of the entry assembly's folder; when it
                // is absent, the logger and shortcut path stay null and nothing else here runs.
                var updateExe = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "..", "Update.exe");
                CanAutoUpdate = File.Exists(updateExe);
                if (!CanAutoUpdate)
                {
                    return;
                }

                _logger = new InstallerLogger();
                // Programs is an absolute path, so Path.Combine discards the Start menu part and
                // the shortcut path is the Programs folder plus the title and .lnk.
                _shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), Environment.GetFolderPath(Environment.SpecialFolder.Programs), Resources.Title + ".lnk");

                // The format fills any {0} in the channel's URL with the current tick count, so
                // the address differs on every call; a channel with no entry in _updateURL throws
                // and lands in the catch below.
                using (var mgr = new UpdateManager(string.Format(_updateURL[CurrentChannel], DateTime.Now.Ticks)))
                {
                    // The installer logger is registered with Splat before Squirrel runs, so
                    // Squirrel's own logging goes through it.
                    Locator.CurrentMutable.Register(() => _logger, typeof(ILogger));
                    // HandleEvents acts only when the process was started with one of Squirrel's
                    // event arguments, and the handlers run while mgr is still open inside the
                    // using block.
                    SquirrelAwareApp.HandleEvents(
                        onInitialInstall: v => OnInitialInstall(mgr),
                        onAppUpdate: v => OnAppUpdate(mgr),
                        onAppUninstall: v => OnAppUninstall(mgr));
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Update service init exception: " + e.ToString());
            }
        }

        /// <summary>
        /// async void, so an exception escaping here would not reach the caller; everything is
        /// caught and traced instead.
        /// </summary>
        public async void AutoUpdateAsync()
        {
            // NOTE: this method shouldn't throw exception on the caller's thread
            try
            {
                if (!CanAutoUpdate)
                {
                    return;
                }

                using (var mgr = new UpdateManager(string.Format(_updateURL[CurrentChannel], DateTime.Now.Ticks)))
                {
                    Locator.CurrentMutable.Register(() => _logger, typeof(ILogger));
                    // UpdateApp returns null when nothing was applied; any other result marks the
                    // update so OnExit stops the older processes.
                    if (await mgr.UpdateApp() != null)
                    {
                        _didUpdate = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.TraceWarning(e.ToString());
            }
        }

        private void OnInitialInstall(UpdateManager mgr)
        {
            AddShortcut(mgr);
            AddFileAssociation(mgr);
            RemoveUnusedStubs();
        }

        /// <summary>
        /// An update refreshes the shortcut and stubs but leaves the file association as first
        /// install wrote it.
        /// </summary>
        private void OnAppUpdate(UpdateManager mgr)
        {
            AddShortcut(mgr);
            RemoveUnusedStubs();
        }

        /// <summary>
        /// The two remove steps catch their own errors, but an exception from Setup.Cleanup skips
        /// both and is caught by the constructor.
        /// </summary>
        private void OnAppUninstall(UpdateManager mgr)
        {
            Setup.Cleanup();
            RemoveFileAssociation();
            RemoveShortcut(mgr);
        }

        private void RemoveShortcut(UpdateManager mgr)
        {
            try
            {
                mgr.RemoveShortcutForThisExe();
                if (File.Exists(_shortcutPath))
                {
                    File.Delete(_shortcutPath);
                }

                // The taskbar pin is keyed on the entry assembly's full path and is removed only
                // when present.
                if (Squirrel.Shell.TaskbarHelper.IsPinnedToTaskbar(Assembly.GetEntryAssembly().Location))
                {
                    Squirrel.Shell.TaskbarHelper.UnpinFromTaskbar(Assembly.GetEntryAssembly().Location);
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Remove Shortcut with path " + _shortcutPath + " exception: " + e.ToString());
            }
        }

        private void AddShortcut(UpdateManager mgr)
        {
            try
            {
                var shortcuts = mgr.GetShortcutsForExecutable(Path.GetFileName(Assembly.GetEntryAssembly().Location), ShortcutLocation.StartMenu);
                foreach (var shortcut in shortcuts)
                {
                    // Each Start menu shortcut Squirrel knows for this executable is redirected to
                    // _shortcutPath and saved.
                    shortcut.Value.ShortCutFile = _shortcutPath;
                    shortcut.Value.Save();
                }

                // Remove old Community shortcut
                var oldShortcutLocation = _shortcutPath.Insert(_shortcutPath.LastIndexOf("."), " Community");
                if (System.IO.File.Exists(oldShortcutLocation))
                {
                    System.IO.File.Delete(oldShortcutLocation);
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Add Shortcut with path " + _shortcutPath + " exception: " + e.ToString());
            }
        }

        private static void AddFileAssociation(UpdateManager mgr)
        {
            try
            {
                var launcherPath = Path.Combine(mgr.RootAppDirectory, "UiStudio.exe");
                
                // Written under the current user's Classes key: .xaml maps to the
                // UiPathStudio.xaml type, whose open command runs the launcher in the root app
                // directory with the clicked file passed quoted as %1.
                Registry.CurrentUser.CreateSubKey(@"Software\Classes\.xaml").SetValue("", "UiPathStudio.xaml", RegistryValueKind.String);
                Registry.CurrentUser.CreateSubKey(@"Software\Classes\UiPathStudio.xaml\shell\open\command").SetValue("", $"\"{launcherPath}\" \"%1\"", RegistryValueKind.String);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Adding file association failed: " + e.ToString());
            }
        }

        private static void RemoveFileAssociation()
        {
            try
            {
                // Only the type key is deleted; the .xaml extension key still names it afterwards.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\UiPathStudio.xaml");
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Removing file association failed: " + e.ToString());
            }
        }

        private static void RemoveUnusedStubs()
        {
            var productFolder = UserConfiguration.ProductFolder;

            // All deletes share one try, so the first that throws skips the rest; File.Delete does
            // not throw for a file that is already gone.
            try
            {
                //no longer used stubs still taking space from the current install
                File.Delete(Path.Combine(productFolder, @"UiRobot.exe"));
                File.Delete(Path.Combine(productFolder, @"UiExplorer.exe"));
                File.Delete(Path.Combine(productFolder, @"UiPath.SelectorEditor.exe"));
                File.Delete(Path.Combine(productFolder, @"UiPath.Vision.Host.exe"));
                File.Delete(Path.Combine(productFolder, @"UiPath.Vision.Host32.exe"));
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Unable to delete stub: " + e.ToString());
            }
        }

        /// <summary>
        /// Backed by application settings, so a change picks the URL for the next UpdateManager
        /// created here and persists once settings are saved.
        /// </summary>
        public UpdateChannel CurrentChannel
        {
            get { return Properties.Settings.Default.UpdateChannel; }
            set { Properties.Settings.Default.UpdateChannel = value; }
        }

        public bool CanAutoUpdate 
        {
            get;
            private set; 
        }

        public bool DidUpdate { get { return _didUpdate; } }

        private Dictionary<UpdateChannel, string> _updateURL = new Dictionary<UpdateChannel, string>
        {
            {UpdateChannel.Stable, Properties.Resources.UrlStable},
            {UpdateChannel.Beta, Properties.Resources.UrlBeta},
            {UpdateChannel.Test, Properties.Resources.UrlTest}
        };
        
        /// <summary>
        /// volatile because it is written after the awaited update and read from the exit handler,
        /// possibly on another thread.
        /// </summary>
        private volatile bool _didUpdate;
        private ILogger _logger;
        private string _shortcutPath;
    }
}

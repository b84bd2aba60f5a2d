/*
 * Keeps the open project and the current version control as static state shared by the whole
 * process. Open first runs Close, then connects each registered source control provider to the new
 * project's folder in descending Priority order, and raises ProjectOpened. Close disconnects the
 * providers that report being connected, clears the current version control and raises
 * ProjectClosed. The provider list is locked on every access and copied before providers are
 * called, so Connect and Disconnect run without holding the lock. The current version control
 * changes only through Enable/DisableSourceControlMonitor, and CurrentVersionControlChanged is
 * raised only when the value really changes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UiPath.Project.Deploy;
using UiPath.Project.Properties;
using UiPath.Project.SourceControl;
using UiPath.Project.Templates;

namespace UiPath.Project
{
    /// <summary>
    /// The project open in the studio and the source control providers following it: opening a
    /// project connects every registered provider to its folder; the connected version control
    /// (SVN, TFS) is the current one.
    /// </summary>
    public static class ProjectManager
    {
        /// <summary>
        /// Guarded by locking on the list itself. Registering the same provider again is ignored,
        /// because Contains compares with Equals.
        /// </summary>
        private static readonly List<ISourceControl> Providers = new List<ISourceControl>();

        public static WorkflowProject CurrentProject { get; private set; }

        public static IVersionControl CurrentVersionControl { get; private set; }

        public static event EventHandler<ProjectEventArgs> ProjectOpened;
        public static event EventHandler<ProjectEventArgs> ProjectClosed;
        public static event EventHandler<CurrentVersionControlChangedEventArgs> CurrentVersionControlChanged;

        public static void RegisterSourceControlProvider(ISourceControl provider)
        {
            lock (Providers)
                if (!Providers.Contains(provider))
                    Providers.Add(provider);
        }

        public static T GetRegisteredSourceControlProvider<T>() where T : ISourceControl
        {
            // Returns the first provider of that type in registration order, or the default value
            // (null for reference types) when none is registered.
            lock (Providers) return Providers.OfType<T>().FirstOrDefault();
        }

        /// <summary>Closes the open project, then connects the providers (highest priority first) to the new one.</summary>
        public static void Open(WorkflowProject project)
        {
            // Closing first disconnects the old project's providers and raises ProjectClosed
            // before the new project is set. When nothing is open, Close returns at once. A null
            // project still closes the open one before the exception is thrown.
            Close();
            CurrentProject = project ?? throw new ArgumentNullException(nameof(project));
            ISourceControl[] providers;
            // Works on a snapshot, so a provider registered during Connect does not change the
            // loop. OrderByDescending is stable, so providers of equal priority keep their
            // registration order.
            lock (Providers) providers = Providers.OrderByDescending(p => p.Priority).ToArray();
            foreach (var provider in providers)
            {
                // A provider that fails to connect is only traced with its exception message, and
                // the remaining providers are still tried.
                try
                {
                    provider.Connect(project.ProjectDirectory);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceWarning($"{provider.GetType().Name} did not connect to {project.ProjectDirectory}: {e.Message}");
                }
            }
            // Raised after every provider has been tried. The sender is null because the class is
            // static.
            ProjectOpened?.Invoke(null, new ProjectEventArgs(project));
        }

        public static void Close()
        {
            var project = CurrentProject;
            if (project == null)
                return;
            ISourceControl[] providers;
            // Works on a snapshot again; only providers that report IsConnected are disconnected.
            lock (Providers) providers = Providers.ToArray();
            foreach (var provider in providers.Where(p => p.IsConnected()))
                provider.Disconnect();
            // Clears the current version control (and raises its change event) before
            // ProjectClosed. Nothing happens when none was set.
            DisableSourceControlMonitor(CurrentVersionControl);
            CurrentProject = null;
            ProjectClosed?.Invoke(null, new ProjectEventArgs(project));
        }

        /// <summary>The folder holding the project file, looking from the path up; null when there is none.</summary>
        public static string GetProjectDirectory(string path)
        {
            // A path that is not an existing directory is treated as a file. For example,
            // C:\p\sub\a.xaml with the project file in C:\p checks C:\p\sub and then C:\p, which
            // it returns. The loop stops once GetDirectoryName passes the root and returns null or
            // empty.
            var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(Path.GetFullPath(path));
            for (; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
                if (File.Exists(Path.Combine(directory, Resources.ProjectFileName)))
                    return directory;
            return null;
        }

        public static WorkflowProject GetProject(string path)
        {
            var directory = GetProjectDirectory(path);
            // Null when no folder at or above the path holds a project file.
            return directory == null ? null : WorkflowProject.Load(directory);
        }

        /// <summary>Writes a project file named after the folder (main workflow Main.xaml) unless one is there, and reads it.</summary>
        public static WorkflowProject CreateProject(string directory)
        {
            var projectFile = Path.Combine(directory, Resources.ProjectFileName);
            // An existing project file is left untouched, so calling this on an existing project
            // just loads it.
            if (!File.Exists(projectFile))
            {
                Directory.CreateDirectory(directory);
                // Trailing separators are trimmed so that "C:\proj\" gives the name "proj" rather
                // than an empty string.
                File.WriteAllText(projectFile, new JObject
                {
                    ["name"] = Path.GetFileName(directory.TrimEnd('\\', '/')),
                    ["description"] = "",
                    ["main"] = "Main.xaml",
                    ["dependencies"] = new JObject()
                }.ToString());
            }
            return WorkflowProject.Load(directory);
        }

        /// <summary>Copies the template into its folder and names the project after it.</summary>
        public static WorkflowProject Create(ProjectTemplate template)
        {
            // Saving the template first creates its folder. If that folder already holds a project
            // file, CreateProject keeps it, and its name and description are then overwritten from
            // the template.
            template.Save();
            var project = CreateProject(template.RootPath);
            project.Name = template.Name;
            project.Description = template.ProjectDescription;
            project.Save();
            return project;
        }

        public static bool IsFromProject(string filePath)
        {
            if (CurrentProject == null || string.IsNullOrEmpty(filePath))
                return false;
            // The appended separator keeps C:\proj from matching C:\project2\a.xaml. As a result,
            // the project folder itself does not count as being from the project.
            var directory = Path.GetFullPath(CurrentProject.ProjectDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws when no project is open instead of passing null to the package manager.
        /// </summary>
        public static WorkflowProjectPackage Publish(int timeoutMS) =>
            ProjectPackageManager.Instance.PackAndPublish(CurrentProject ?? throw new InvalidOperationException("No project is open."), timeoutMS);

        public static void EnableSourceControlMonitor(IVersionControl versionControl) => SetCurrentVersionControl(versionControl);

        public static void DisableSourceControlMonitor(IVersionControl versionControl)
        {
            // Only the control that is currently set can be disabled; any other control, or null,
            // is ignored.
            if (versionControl != null && CurrentVersionControl == versionControl)
                SetCurrentVersionControl(null);
        }

        private static void SetCurrentVersionControl(IVersionControl versionControl)
        {
            var old = CurrentVersionControl;
            // No event is raised when the value is unchanged, so enabling the same control twice
            // raises the event only once.
            if (old == versionControl)
                return;
            CurrentVersionControl = versionControl;
            CurrentVersionControlChanged?.Invoke(null, new CurrentVersionControlChangedEventArgs(old, versionControl));
        }
    }
}

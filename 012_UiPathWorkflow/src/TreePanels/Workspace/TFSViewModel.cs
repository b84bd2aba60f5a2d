/*
 * Puts TFS-specific actions on top of the shared version-control view model, using the
 * TFSSourceControl instance it hands to the base class. Connecting either lets the user pick a
 * project interactively or, right after a new team project is created, connects to it directly.
 * After every connection attempt, listeners are told to re-read IsSourceControlConnected. Most
 * failures are shown in an error dialog. COM failures while creating a team project instead offer
 * to open the Team Explorer page.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UiPath.Project;
using UiPath.Project.SourceControl;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Views;

namespace UiPath.Workflow.TreePanels.Workspace
{
    public class TFSViewModel : VersionControlViewModel
    {
        private readonly TFSSourceControl _tfsSourceControl;

        public TFSViewModel()
            : base(new TFSSourceControl(), "TFS")
        {
            // The base class keeps the instance as VersionControl; casting it back gives typed
            // access to the TFS calls.
            _tfsSourceControl = VersionControl as TFSSourceControl;
        }

        public override void Connect()
        {
            Connect(null, null);
        }

        private void Connect(string projectName, Uri teamProjectCollectionUri)
        {
            try
            {
                // If either argument is missing, this falls back to interactive selection, so the
                // public Connect always takes this branch.
                if (projectName == null || teamProjectCollectionUri == null)
                {
                    _tfsSourceControl.SelectProject(ProjectManager.CurrentProject.ProjectDirectory);
                }
                else
                {
                    _tfsSourceControl.ConnectToProject(ProjectManager.CurrentProject.ProjectDirectory, projectName, teamProjectCollectionUri);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error");
            }
            finally
            {
                // Raised even after a failure, so bindings always reflect the current connection
                // state.
                NotifyOfPropertyChange(() => IsSourceControlConnected);
            }
        }

        public void ResetWorkspace()
        {
            if (NativeMessageBox.ShowQuestion(Resources.ResetWorkspaceQuestion, "Question"))
            {
                _tfsSourceControl.DeleteCurrentWorkspace();
            }
        }

        public void NewTeamProject()
        {
            // A null result means no collection was chosen, and nothing else happens.
            Uri tpcUri = TFSSourceControl.SelectTeamProjectCollection();
            if (tpcUri == null)
                return;

            try
            {
                string newProject = _tfsSourceControl.CreateNewTeamProject(tpcUri);
                // A null name ends quietly. The new project is connected only when no connection
                // exists yet.
                if (newProject != null)
                {
                    NativeMessageBox.ShowInfo(string.Format(Resources.NewProjectSuccessMessage, newProject), "Info");
                    if (!IsSourceControlConnected)
                    {
                        Connect(newProject, tpcUri);
                    }
                }
            }
            catch (COMException ex)
            {
                // This catch sits before the general one, as C# requires for a more specific
                // exception type.
                Trace.TraceError(ex.ToString());

                if (NativeMessageBox.ShowQuestion(Resources.NewTeamProjectFailedMessage + Environment.NewLine + Environment.NewLine + Resources.TeamExplorerQuestion, "Question"))
                {
                    OpenLink(Resources.UrlTeamExplorer);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error");
            }
        }

        public void GetAllServerFiles()
        {
            try
            {
                _tfsSourceControl.GetAllServerFiles();
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error", true);
            }
        }

        private static void OpenLink(string url)
        {
            try
            {
                // Shell execution lets the system open the URL with its default handler. Disposing
                // the Process object does not stop what was started.
                using (var p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo { UseShellExecute = true, FileName = url };
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }
    }
}

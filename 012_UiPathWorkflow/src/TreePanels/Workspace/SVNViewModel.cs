/*
 * Version-control panel for SVN: it builds the base class around an SVNSourceControl and, instead
 * of connecting to the project file directly, asks the user for repository, user and password in a
 * checkout dialog before connecting the project directory.
 */
using System;
using System.Collections.Generic;

using UiPath.Project;
using UiPath.Project.SourceControl;
using UiPath.Workflow.Properties;
using System.Windows;

namespace UiPath.Workflow.TreePanels.Workspace
{
    public class SVNViewModel : VersionControlViewModel
    {
        public SVNViewModel()
            :base(new SVNSourceControl(), "SVN")
        {
            VersionControl.ProjectUpdated += VersionControl_ProjectUpdated;
        }

        public override void Connect()
        {
            try
            {
                var sourceControl = VersionControl as SVNSourceControl;
                // If the project is already connected, throwing sends the warning text to the same
                // error dialog the catch uses.
                if (sourceControl.IsConnected())
                {
                    throw new Exception(Resources.ProjectConnectedWarning);
                }

                var checkOutWindow = new CheckOutDialog();
                checkOutWindow.Owner = Application.Current.MainWindow;
                var result = checkOutWindow.ShowDialog();
                // ShowDialog returns a nullable bool, so a closed or cancelled dialog counts as
                // false and nothing is connected.
                if (result.GetValueOrDefault() == true)
                {
                    sourceControl.Connect(ProjectManager.CurrentProject.ProjectDirectory, checkOutWindow.RepositoryUri, checkOutWindow.User, checkOutWindow.Password);
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error", false);
            }
            finally
            {
                // Runs even after an error, so the binding always reflects the provider's current
                // state.
                NotifyOfPropertyChange(() => IsSourceControlConnected);
            }
        }
    }
}

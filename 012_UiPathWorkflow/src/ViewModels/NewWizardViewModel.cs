/*
 * Backs the dialog that names a new project or diagram, with the ItemTemplate passed in as the
 * data being edited. Whether the template is a ProjectTemplate decides the dialog title and
 * whether the root folder may change. The OK handler checks and normalizes Name and RootPath
 * directly on the template, so the caller reads the edited template after the dialog closes with
 * true. The folder button and the Return and Escape keys feed the same close paths, and on any
 * failed check focus returns to the name box with the dialog still open.
 */
using Humanizer;
using Ookii.Dialogs.Wpf;
using System;
using Caliburn.Micro;
using UiPath.Project.Templates;
using UiPath.Core;
using System.IO;
using UiPath.Workflow.Views;
using UiPath.Workflow.Properties;
using System.Windows.Input;

namespace UiPath.Workflow.ViewModels
{
    public class NewWizardViewModel : Screen
    {
        #region Properties

        public ItemTemplate CurrentTemplate { get; private set; }
        public bool CanChangeWorkspace { get; private set; }
        public string DialogTitle { get; private set; }

        #endregion

        public NewWizardViewModel(ItemTemplate template)
        {
            CurrentTemplate = template;
            // Only project templates get their own folder under RootPath; for other templates
            // RootPath is used as given and the name is handled as a file name.
            CanChangeWorkspace = CurrentTemplate is ProjectTemplate;
            DialogTitle = string.Format("New {0}", CurrentTemplate is ProjectTemplate ? "Project" : "Diagram");
        }


        #region Public Methods

        /// <summary>
        /// Handle the Click event on the OK button
        /// </summary>
        public void OKButton_Click()
        {
            try
            {
                // The template's own check runs before trimming; if it fails the dialog stays
                // open.
                if (!CurrentTemplate.VerifyNameAndPath())
                {
                    FocusOnName();
                    return;
                }
                CurrentTemplate.Name = CurrentTemplate.Name.Trim();
                CurrentTemplate.RootPath = CurrentTemplate.RootPath.Trim();
                // The length limit applies to the trimmed name; the exception is caught below and
                // shown, so the dialog stays open.
                if (CurrentTemplate.Name.Length > 100)
                {
                    throw new Exception(Resources.ProjectNameTooLongError);
                }
                // For non-project templates, a name that already ends with the workflow extension
                // is cut back to the bare name and trimmed again.
                if (!CanChangeWorkspace && CurrentTemplate.Name.EndsWith(Resources.WorkflowExtension))
                {
                    CurrentTemplate.Name = Path.GetFileNameWithoutExtension(CurrentTemplate.Name).Trim();
                }
                if (CanChangeWorkspace)
                {
                    // Projects get a subfolder named after them: RootPath "C:\Work" with Name
                    // "Demo" becomes "C:\Work\Demo", and ShellViewModel.NewProject later stores
                    // its parent as the next default.
                    CurrentTemplate.RootPath = Path.Combine(CurrentTemplate.RootPath, CurrentTemplate.Name);
                }
                // Closing with true marks the dialog as accepted for the caller.
                TryCloseAsync(true);
            }
            catch (Exception exception)
            {
                FocusOnName();
                exception.ShowError();
            }
        }

        /// <summary>
        /// Handle the Click event on the LoadButton.
        /// </summary>
        public void LoadButton_Click()
        {
            var path = CurrentTemplate.RootPath;
            // The picker starts at the current root path; cancelling leaves the template
            // unchanged.
            var folderBrowserDialog = FileDialogHelper.OpenWorkspaceDialog(path);
            var result = folderBrowserDialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                CurrentTemplate.RootPath = folderBrowserDialog.SelectedPath;
                // Notifies on the whole template so bindings to its RootPath refresh.
                NotifyOfPropertyChange(() => CurrentTemplate);
            }
        }

        public void TextBox_KeyDown(KeyEventArgs e)
        {
            // Return acts as OK and Escape as cancel; Handled keeps the key from reaching other
            // handlers.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                OKButton_Click();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                TryCloseAsync(false);
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Assumes the attached view is a NewWizardView.
        /// </summary>
        protected void FocusOnName()
        {
            (GetView() as NewWizardView).NameTextBox.Focus();
        }

        #endregion
    }
}

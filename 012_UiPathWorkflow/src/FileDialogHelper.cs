/*
 * Builds preconfigured open and save dialogs for workflow and Excel files and a folder dialog for
 * workspaces. It also manages two folders. One is a default directory persisted in user settings,
 * which every file dialog opens in. The other is a temp folder under the system temp path. Reading
 * DefaultDirectory repairs the setting if needed, so callers always get an existing directory.
 * UpdateDefaultDirectory stores a new choice and saves settings only when the value changes.
 */
using System;
using System.IO;
using Ookii.Dialogs.Wpf;
using Microsoft.Win32;
using UiPath.Configuration;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow
{
    public static class FileDialogHelper
    {
        private const string WorkflowDialogTitle = "Select a Workflow file";
        private const string XamlExclusiveWorkflowFilter = "Workflow files (*.xaml)|*.xaml";
        private const string XamlWorkflowFilter = "Workflow files (*.xaml)|*.xaml|All files (*.*)|*.*";
        private const string ExcelFilter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";

        /// <summary>
        /// The path is fixed once per process; GetTempFolder creates it on demand and
        /// DeleteTempFolder removes it with all its contents.
        /// </summary>
        internal static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "UiPath");
        public static string DefaultDirectory
        {
            get
            {
                // A blank setting, or a folder that no longer exists, is reset to a "UiPath"
                // folder under the user's personal folder, which is then created. Reading the
                // property can therefore save settings and create a directory.
                if (string.IsNullOrWhiteSpace(Settings.Default.DefaultDirectory) || !Directory.Exists(Settings.Default.DefaultDirectory))
                {
                    UpdateDefaultDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "UiPath"));
                    Directory.CreateDirectory(Settings.Default.DefaultDirectory);
                }
                return Settings.Default.DefaultDirectory;
            }
        }

        public static string GetTempFolder()
        {
            // CreateDirectory does nothing when the folder already exists, so every call can
            // safely ensure it is present.
            Directory.CreateDirectory(TempFolder);
            return TempFolder;
        }

        public static void DeleteTempFolder()
        {
            if (!Directory.Exists(TempFolder))
            {
                return;
            }
            Directory.Delete(TempFolder, true);
        }

        public static SaveFileDialog CreateSaveWorkflowFileDialog(string defaultFileName)
        {
            return new SaveFileDialog
            {
                DefaultExt = UiPath.Project.Properties.Resources.WorkflowExtension,
                FileName = defaultFileName,
                Filter = XamlWorkflowFilter,
                InitialDirectory = DefaultDirectory
            };
        }

        public static OpenFileDialog CreateSelectWorkflowFileDialog(bool multiselect = false, bool exclusiveWorkflow = false)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = WorkflowDialogTitle,
                DefaultExt = UiPath.Project.Properties.Resources.WorkflowExtension,
                Filter = XamlWorkflowFilter,
                InitialDirectory = DefaultDirectory
            };

            // The default filter also offers all files; exclusiveWorkflow narrows the choice to
            // .xaml only.
            if (multiselect)
            {
                openFileDialog.Multiselect = true;
            }
            if (exclusiveWorkflow)
            {
                openFileDialog.Filter = XamlExclusiveWorkflowFilter;
            }

            return openFileDialog;
        }

        public static SaveFileDialog CreateSaveAsExcelFileDialog(string defaultFileName)
        {
            return new SaveFileDialog
            {
                DefaultExt = ".xlsx",
                FileName = defaultFileName,
                Filter = ExcelFilter,
                InitialDirectory = DefaultDirectory
            };
        }

        public static VistaFolderBrowserDialog OpenWorkspaceDialog(string startupPath = null)
        {
            return new VistaFolderBrowserDialog
            {
                Description = "Select workspace",
                SelectedPath = string.IsNullOrWhiteSpace(startupPath) ? UserConfiguration.DefaultProjectFolder : startupPath
            };
        }

        public static void UpdateDefaultDirectory(string directory)
        {
            // The string comparison is ordinal and case-sensitive, so a change in casing alone
            // still saves. A null directory throws here.
            if (directory.Equals(Settings.Default.DefaultDirectory))
            {
                return;
            }

            Settings.Default.DefaultDirectory = directory;
            Settings.Default.Save();
        }
    }
}

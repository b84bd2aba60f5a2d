/*
 * Modal dialog that collects a new project's name, description and process template. Callers read
 * these properties after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using TfsApi.Administration.Dto;

namespace UiPath.Project
{
    /// <summary>
    /// Interaction logic for NewTeamProjectWindow.xaml
    /// </summary>
    public partial class NewTeamProjectWindow : Window
    {
        public string ProjectName { get; set; }
        public string ProjectDescription { get; set; }
        public string SelectedTemplate { get; set; }
        public List<ProcessTemplate> AvailableTemplates { get; private set; }

        public NewTeamProjectWindow(List<ProcessTemplate> templateHeaders)
        {
            // Assigned before InitializeComponent, so the list is already set while the markup
            // loads.
            AvailableTemplates = templateHeaders;
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation stops at the first empty field, moves focus to it and leaves the dialog
            // open. Text made only of whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(ProjectName))
            {
                ProjectNameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectedTemplate))
            {
                TemplateCombobox.Focus();
                return;
            }

            // Only reached when both checks pass, so a true ShowDialog result means a name and a
            // template were given.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

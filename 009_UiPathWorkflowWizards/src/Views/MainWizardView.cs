/*
 * A recorder window bound to its view model that sizes itself to its content and opens centred
 * over its owner.
 */
using System.Windows;
using UiPath.Studio.Workflow.Wizards.ViewModels;

namespace UiPath.Workflow.Wizards.Views
{
    /// <summary>
    /// The recorder window.
    /// </summary>
    public class MainWizardView : Window
    {
        public MainWizardView(MainWizardViewModel viewModel)
        {
            DataContext = viewModel;
            // The profile is an enum, so for Citrix the title reads "Citrix Recording".
            Title = $"{viewModel.Profile} Recording";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}

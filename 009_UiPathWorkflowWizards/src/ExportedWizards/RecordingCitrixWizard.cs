/*
 * Opens a modal wizard for the Citrix recording profile and, once the dialog closes, returns the
 * workflow activity its view model produced.
 */
using System.Activities;
using UiPath.Activities.Contracts;
using UiPath.Studio.Workflow.Wizards.Recording;
using UiPath.Studio.Workflow.Wizards.ViewModels;
using UiPath.Workflow.Wizards.Views;

namespace UiPath.Workflow.Wizards.ExportedWizards
{
	class RecordingCitrixWizard : WizardBase
	{
		public override Activity RunWizard() 
		{
			var _viewModel = new MainWizardViewModel(RecordingProfile.Citrix);
			var _popup = new MainWizardView(_viewModel);
			_popup.ShowDialog();

			return _viewModel.GetResult();
		}
	}
}

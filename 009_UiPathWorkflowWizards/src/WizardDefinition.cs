using UiPath.Workflow.Wizards.ExportedWizards;
using Contracts = UiPath.Activities.Contracts;

namespace UiPath.Workflow.Wizards
{
    /// <summary>
    /// The entries of the wizards menu this package exports. Only the Citrix recording wizard is
    /// in these sources; the other entries carry no wizard.
    /// </summary>
    public static class WizardDefinition
    {
        public static Contracts.WizardDefinition RecordingGroup { get; } = new Contracts.WizardDefinition
        {
            DisplayName = "Recording",
            ChildrenDefinitions = { new Contracts.WizardDefinition { DisplayName = "Citrix", Wizard = new RecordingCitrixWizard() } }
        };

        public static Contracts.WizardDefinition ScreenScrapingWizardDefinition { get; } = new Contracts.WizardDefinition { DisplayName = "Screen Scraping" };

        public static Contracts.WizardDefinition DataScrapingWizardDefinition { get; } = new Contracts.WizardDefinition { DisplayName = "Data Scraping" };

        public static Contracts.WizardDefinition UserEventsGroup { get; } = new Contracts.WizardDefinition { DisplayName = "User Events" };
    }
}

/*
 * Supplies this package's wizard definitions: GetWizardDefinitions returns none when
 * WizardsRegistration.ShouldReplaceUIAWizards is true, otherwise the list from the private
 * iterator, which is itself empty under StudioX or the Wizard view.
 */
using System.Collections.Generic;
using System.Linq;
using UiPath.Activities.Contracts;
using UiPath.Workflow.Wizards.Recording;

namespace UiPath.Workflow.Wizards.ExportedWizards
{
    /// <summary>
    /// Directory of wizards for a specific wizards package (based on the current Studio profile and view)
    /// </summary>
    public class WizardDirectory : UiPath.Activities.Contracts.WizardCollection
    {
        public override IEnumerable<UiPath.Activities.Contracts.WizardDefinition> GetWizardDefinitions()
        {
            // Checked on every call, so the result follows the current registration state rather
            // than a cached list.
            if (WizardsRegistration.ShouldReplaceUIAWizards())
            {
                return Enumerable.Empty<UiPath.Activities.Contracts.WizardDefinition>();
            }
            return GetWizards();
        }

        public static UiPath.Activities.Contracts.WizardDefinition[] GetWizards()
        {
            // ToArray runs the iterator at once, so the profile and view checks apply at this call
            // and callers get a fixed snapshot.
            return GetWizardsInternal().ToArray();
        }

        private static IEnumerable<UiPath.Activities.Contracts.WizardDefinition> GetWizardsInternal()
        {
            if (UIAutomationNext.Activities.Design.DesignerMetadataCore.IsStudioX ||
                UIAutomationNext.Activities.Design.DesignerMetadataCore.View == UIAutomationCore.ActivityView.Wizard)
            {
                yield break;
            }
            // Callers receive the four definitions in this order.
            yield return WizardDefinition.RecordingGroup;
            yield return WizardDefinition.ScreenScrapingWizardDefinition;
            yield return WizardDefinition.DataScrapingWizardDefinition;
            yield return WizardDefinition.UserEventsGroup;
        }
    }
}

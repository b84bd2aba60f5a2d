// Stands in for the maker's activity contracts package (UiPath.Activities.Contracts, not in these
// sources): the wizards an activity package exports to the studio.
using System.Activities;
using System.Collections.Generic;

namespace UiPath.Activities.Contracts
{
    /// <summary>
    /// A wizard an activity package offers to the studio: it runs its own dialog and returns the
    /// activity to insert, or null when nothing was made.
    /// </summary>
    public abstract class WizardBase
    {
        public abstract Activity RunWizard();
    }

    /// <summary>
    /// One entry of the studio's wizards menu: a wizard, or a group of entries.
    /// </summary>
    public class WizardDefinition
    {
        public string DisplayName { get; set; }
        public WizardBase Wizard { get; set; }
        public List<WizardDefinition> ChildrenDefinitions { get; } = new List<WizardDefinition>();
    }

    /// <summary>
    /// The wizards an activity package exports; the studio finds its subclasses in the package.
    /// </summary>
    public abstract class WizardCollection
    {
        public abstract IEnumerable<WizardDefinition> GetWizardDefinitions();
    }
}

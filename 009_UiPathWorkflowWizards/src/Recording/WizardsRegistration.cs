namespace UiPath.Workflow.Wizards.Recording
{
    /// <summary>
    /// Whether the UI automation package's own wizards replace this package's ones; the host sets
    /// it when it loads that package.
    /// </summary>
    public static class WizardsRegistration
    {
        public static bool ReplaceUIAWizards { get; set; }

        public static bool ShouldReplaceUIAWizards() => ReplaceUIAWizards;
    }
}

// Stands in for the maker's UI automation designers package (UIAutomationNext.Activities.Design, not
// in these sources): the studio profile and view the designers are registered for.
namespace UIAutomationCore
{
    /// <summary>
    /// How the studio shows activities; Wizard is the wizard-driven view.
    /// </summary>
    public enum ActivityView
    {
        Default,
        Wizard
    }
}

namespace UIAutomationNext.Activities.Design
{
    /// <summary>
    /// The studio profile and view the UI automation designers were registered for; the host sets
    /// them when it registers the designers.
    /// </summary>
    public static class DesignerMetadataCore
    {
        public static bool IsStudioX { get; set; }
        public static UIAutomationCore.ActivityView View { get; set; }
    }
}

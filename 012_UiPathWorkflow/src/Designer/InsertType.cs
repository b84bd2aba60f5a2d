/*
 * Chooses where InsertActivity places an activity: appended, or at the current selection.
 */
namespace UiPath.Workflow.Designer
{
    public enum InsertType
    {
        Append,

        AtSelection
    }
}

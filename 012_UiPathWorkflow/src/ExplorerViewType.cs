/*
 * Filter choices for an explorer view: all files, workflows with subfolders, or workflows only.
 */
namespace UiPath.Workflow
{
    public enum ExplorerViewType
    {
        ShowAllFilesAndSubfolders,

        ShowOnlyWorkflowsAndSubfolders,

        ShowOnlyWorkflows
    }
}

/*
 * Starts drags from the workspace tree. Only the first dragged item counts, and items without a
 * parent cannot be dragged. Workflow files also get a data object in the workflow item format,
 * holding the assembly-qualified name of WorkflowInvokeFactory.
 */
using System;
using System.Activities.Presentation;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow.TreePanels.Workspace
{
    public class WorkspaceDragHandler : DefaultDragHandler
    {
        public override void StartDrag(IDragInfo dragInfo)
        {
            try
            {
                // Cast throws if the first source item is not a WorkspaceTreeItem. The catch below
                // traces it, and the drag is left unset.
                var workspaceTreeItem = dragInfo.SourceItems.Cast<WorkspaceTreeItem>().FirstOrDefault();
                if (workspaceTreeItem != null && workspaceTreeItem.Parent != null)
                {
                    dragInfo.Data = workspaceTreeItem;
                    dragInfo.Effects = DragDropEffects.Copy | DragDropEffects.Move;

                    var file = workspaceTreeItem as FileViewModel;
                    if (file != null && file.IsWorkflow)
                    {
                        // Stored in a static property, so it holds only the most recent workflow
                        // drag.
                        WorkflowInvokeFactory.FilePath = file.Path;
                        dragInfo.DataObject = new DataObject(DragDropHelper.WorkflowItemTypeNameFormat,
                            typeof(WorkflowInvokeFactory).AssemblyQualifiedName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }
    }
}

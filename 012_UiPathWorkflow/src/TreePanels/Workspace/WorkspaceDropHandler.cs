/*
 * Checks drag targets in the workspace tree and passes the actual drop to subscribers of
 * DropCompleted. A move is offered only onto a folder that is neither the dragged item nor one of
 * its descendants. For any other target nothing is set on the drop info.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GongSolutions.Wpf.DragDrop;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow.TreePanels.Workspace
{
    public class WorkspaceDropHandler : DefaultDropHandler
    {
        internal delegate void DragDropAction(IDropInfo dropInfo);
        
        internal event DragDropAction DropCompleted;

        public override void DragOver(IDropInfo dropInfo)
        {
            try
            {
                var srcElem = GetDraggedElem(dropInfo);
                var dstElem = dropInfo.TargetItem as WorkspaceTreeItem;
                // Looking through the target's parents stops an item from being dropped into its
                // own subtree.
                if(srcElem == null || dstElem == null || srcElem == dstElem || dstElem.GetParents().Contains(srcElem))
                {
                    return;
                }
                if (dstElem is FolderViewModel && !dstElem.GetParents().Contains(srcElem))
                {
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public override void Drop(IDropInfo dropInfo)
        {
            // Nothing is moved here; with no subscriber, a drop has no effect.
            DropCompleted?.Invoke(dropInfo);
        }

        internal static WorkspaceTreeItem GetDraggedElem(IDropInfo dropInfo)
        {
            WorkspaceTreeItem srcElem = null;
            // Any data that is not a WorkspaceTreeItem, including null, yields null.
            if (dropInfo.Data is WorkspaceTreeItem)
            {
                srcElem = dropInfo.Data as WorkspaceTreeItem;
            }
            return srcElem;
        }
    }
}

using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GongSolutions.Wpf.DragDrop;

namespace UiPath.Workflow
{
    /// <summary>
    /// Drops on a category add the activity there. Drops on an activity insert it beside that
    /// activity in its collection.
    /// </summary>
    public class DropHandler : DefaultDropHandler
    {
        /// <summary>
        /// Method called when a drag is over the current component(activity tree view). Defines the drag effect.
        /// </summary>
        /// <param name="dropInfo"></param>
        public override void DragOver(IDropInfo dropInfo)
        {
            try
            {
                var draggedItem = GetDraggedElem(dropInfo);
                var targetItem = dropInfo.TargetItem as ToolboxItemViewModel;
                
                // Dropping an item onto itself or a descendant would place it inside its own
                // subtree, so such targets get no effect.
                if (draggedItem == null || targetItem == null || draggedItem == targetItem || targetItem.GetParents().Contains(draggedItem))
                    return;

                // Categories get a Move highlight. Other targets get a Copy insertion line only
                // when AcceptsData allows it. With no effect set, the drop is refused.
                if (targetItem is CategoryViewModel)
                {
                    if (!targetItem.GetParents().Contains(draggedItem))
                    {
                        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                        dropInfo.Effects = DragDropEffects.Move;
                    }
                }
                else if (AcceptsData(dropInfo))
                {
                    dropInfo.Effects = DragDropEffects.Copy;
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Method called when a drop occurs. If it happens above a category, adds the dragged item to that category. If the drop
        /// is above an Activity, inserts the dropped activity before/after it (based on whether the drop was on the first or
        /// second half of the activity item).
        /// </summary>
        /// <param name="dropInfo"></param>
        public override void Drop(IDropInfo dropInfo)
        {
            try
            {
                var draggedActivity = GetDraggedElem(dropInfo) as ActivityViewModel;
                var targetItem = dropInfo.TargetItem as ToolboxItemViewModel;
                if (draggedActivity == null || targetItem == null)
                    return;

                // A shared root marks a move within this tree. From another tree, the original
                // stays and only the clone arrives.
                if (targetItem is CategoryViewModel)
                {
                    // remove dragged activity from old parent
                    // in case of drag & drop operation
                    if (targetItem.GetRoot() == draggedActivity.GetRoot())
                        draggedActivity.Parent.Children.Remove(draggedActivity);

                    // Add a clone only if the target category holds no activity of the same type
                    if (targetItem.Children.FirstOrDefault(child => (child as ActivityViewModel)?.ActivityType == draggedActivity.ActivityType) == null)
                        targetItem.Children.Add(draggedActivity.Clone());
                }
                else
                    DropInCollection(dropInfo);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Reordering within one collection needs a modifiable list. Items from another
        /// ItemCollection are refused. Otherwise the target must not lie inside the dragged
        /// element's visual.
        /// </summary>
        private static bool AcceptsData(IDropInfo dropInfo)
        {
            // if data is to be dropped inside the same collection (re-ordering)
            if (dropInfo.DragInfo.SourceCollection == dropInfo.TargetCollection)
            {
                // get list representing the target collection and
                // check to see if we can modify it
                var list = DefaultDropHandler.GetList(dropInfo.TargetCollection);
                return (list != null);
            }
            if (dropInfo.DragInfo.SourceCollection is ItemCollection)
            {
                // the dragged item is part of an item collection
                return false;
            }
            return !DefaultDropHandler.IsChildOf(dropInfo.VisualTargetItem, dropInfo.DragInfo.VisualSourceItem);
        }

        private static void DropInCollection(IDropInfo dropInfo)
        {
            var insertIndex = dropInfo.InsertIndex;
            var destinationList = DefaultDropHandler.GetList(dropInfo.TargetCollection);
            var draggedActivity = GetDraggedElem(dropInfo) as ActivityViewModel;
            var targetItem = dropInfo.TargetItem as ToolboxItemViewModel;

            if (draggedActivity == null || destinationList == null)
                return;

            // first, remove item from its old place
            //get list representing the source collection and remove the item from it if we can
            var sourceList = DefaultDropHandler.GetList(dropInfo.DragInfo.SourceCollection);
            var oldItemIndex = sourceList.IndexOf(draggedActivity);
            // -1 means the item is not in the source list, so nothing is removed and the index
            // stands. For example, moving index 1 to insert index 4 in the same list shifts later
            // items down one, so the clone lands at 3.
            if (oldItemIndex != -1)
            {
                // remove dragged activity from old parent
                if (targetItem.GetRoot() == draggedActivity.GetRoot())
                    sourceList.RemoveAt(oldItemIndex);

                // adjust insert index if item comes from the same collection and is in front of the new index
                // (because indices are shifted when removing)
                if ((sourceList == destinationList) && (oldItemIndex < insertIndex))
                    insertIndex--;
            }

            // insert item into new position
            // Insert a clone only if the destination holds no activity of the same type
            if (destinationList.OfType<ActivityViewModel>().FirstOrDefault(node => node.ActivityType == draggedActivity.ActivityType) == null)
                destinationList.Insert(insertIndex, draggedActivity.Clone());
        }

        /// <summary>
        /// Accepts the view model that DragHandler set as Data, or one carried in a DataObject
        /// under the "ToolboxItemViewModel" format. Anything else yields null, which both handlers
        /// treat as nothing to drop.
        /// </summary>
        private static ToolboxItemViewModel GetDraggedElem(IDropInfo dropInfo)
        {
            ToolboxItemViewModel draggedElem = null;

            if (dropInfo.Data is ToolboxItemViewModel)
                draggedElem = dropInfo.Data as ToolboxItemViewModel;
            else if (dropInfo.Data is DataObject && (dropInfo.Data as DataObject).GetDataPresent("ToolboxItemViewModel") == true)
                draggedElem = (dropInfo.Data as DataObject).GetData("ToolboxItemViewModel") as ToolboxItemViewModel;

            return draggedElem;
        }
    }
}

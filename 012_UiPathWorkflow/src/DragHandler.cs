using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

using GongSolutions.Wpf.DragDrop;

// ReSharper disable once CheckNamespace
namespace UiPath.Workflow
{
    public class DragHandler : DefaultDragHandler
    {
        /// <summary>
        /// Only the first selected item is dragged, and only if it is an ActivityViewModel. For
        /// anything else, Data and Effects keep their prior values, since the base StartDrag is not
        /// called.
        /// </summary>
        public override void StartDrag(IDragInfo dragInfo)
        {
            //if more elements of the tree are selected; pick one
            //you can drag only one item at a time
            //it is used in DropHandler.GetDraggedElem.
            //DropHandler.GetDraggedElem receives the dragged object as dropInfo.Data.

            try
            {
                var first = dragInfo.SourceItems.Cast<object>().FirstOrDefault();
                if (first != null && first is ActivityViewModel)
                {
                    dragInfo.Data = first;
                    dragInfo.Effects = dragInfo.Data != null ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }
    }
}

// Stands in for GongSolutions.Wpf.DragDrop (not served): the drag and drop information and the
// default handlers' list helpers the studio's handlers build on.
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        object Data { get; set; }
        DragDropEffects Effects { get; set; }
        IEnumerable SourceCollection { get; }
        IEnumerable SourceItems { get; }
        UIElement VisualSourceItem { get; }
        DataObject DataObject { get; set; }
    }

    public interface IDropInfo
    {
        object Data { get; }
        IDragInfo DragInfo { get; }
        object TargetItem { get; }
        IEnumerable TargetCollection { get; }
        UIElement VisualTargetItem { get; }
        int InsertIndex { get; }
        System.Type DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
    }

    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public static class DropTargetAdorners
    {
        /// <summary>
        /// Both properties here return types that are not adorners; the real library returns its
        /// highlight and insertion adorner classes.
        /// </summary>
        public static System.Type Highlight => typeof(DropTargetAdorners);
        public static System.Type Insert => typeof(IList);
    }

    public class DefaultDragHandler : IDragSource
    {
        public virtual void StartDrag(IDragInfo dragInfo)
        {
            var items = dragInfo.SourceItems.Cast<object>().ToList();
            dragInfo.Data = items.Count > 1 ? (object)items : items.FirstOrDefault();
            dragInfo.Effects = dragInfo.Data != null ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
        }
    }

    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            if (GetList(dropInfo.TargetCollection) != null && dropInfo.Data != null)
            {
                dropInfo.Effects = DragDropEffects.Move;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            var list = GetList(dropInfo.TargetCollection);
            if (list == null || dropInfo.Data == null)
                return;
            var index = dropInfo.InsertIndex;
            var source = GetList(dropInfo.DragInfo?.SourceCollection);
            if (source != null && source.Contains(dropInfo.Data))
            {
                var old = source.IndexOf(dropInfo.Data);
                source.RemoveAt(old);
                if (source == list && old < index)
                    index--;
            }
            // The dragged data goes in as one item even when it is a list of several; the real
            // handler inserts each dragged item.
            list.Insert(System.Math.Min(index, list.Count), dropInfo.Data);
        }

        /// <summary>The collection as a list that can be changed, or null.</summary>
        public static IList GetList(IEnumerable enumerable)
        {
            if (enumerable is System.ComponentModel.ICollectionView view)
                return view.SourceCollection as IList;
            var list = enumerable as IList;
            return list != null && !list.IsReadOnly ? list : null;
        }

        /// <summary>Whether the target lies inside the source in the visual tree.</summary>
        public static bool IsChildOf(UIElement targetItem, UIElement sourceItem)
        {
            DependencyObject parent = targetItem;
            while (parent != null)
            {
                if (parent == sourceItem)
                    return true;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return false;
        }
    }
}

/*
 * Describes a node in a self-typed tree. T is constrained to ITreeItem<T>, so Parent and Children
 * return the same concrete node type. Children is a Caliburn.Micro BindableCollection, so views
 * can bind to it directly.
 */
using Caliburn.Micro;

namespace UiPath.Workflow
{
    public interface ITreeItem<T>
        where T : ITreeItem<T>
    {
        T Parent { get; }

        BindableCollection<T> Children { get; }

        string DisplayName { get; set; }

        bool IsExpanded { get; set; }

        bool IsSelected { get; set; }

        bool IsVisible { get; set; }

        bool HasIcon { get; set; }

        void ExpandAll();

        void CollapseAll();
    }
}

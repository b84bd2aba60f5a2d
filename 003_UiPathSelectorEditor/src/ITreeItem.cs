using System.Collections.ObjectModel;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Generic interface that describes a tree node capable of 
    /// expanding and collapsing itself, as well as exposing
    /// loose tree item-specific information.
    /// </summary>
    /// <typeparam name="T">The concrete implementation of this interface - use
    /// the self-referencing constraint pattern.
    /// </typeparam>
    public interface ITreeItem<T> where T : ITreeItem<T>
    {
        /// <summary>
        /// The parent node.
        /// </summary>
        T Parent { get; }

        /// <summary>
        /// A collection of child nodes.
        /// </summary>
        ObservableCollection<T> Children { get; }

        /// <summary>
        /// The display name for the node, to be displayed by the tree control.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Property that indicates whether this node is "expanded". 
        /// The UI uses this property to show/hide child nodes.
        /// </summary>
        bool IsExpanded { get; set; }

        /// <summary>
        /// Property that indicates whether this node is "selected". 
        /// The UI uses this property to visually indicate that a node is selected.
        /// </summary>
        bool IsSelected { get; set; }

        /// <summary>
        /// Property that indicates whether this node is "displayed". 
        /// </summary>
        bool IsVisible { get; set; }

        /// <summary>
        /// Property that indicates whether this node has an icon associated.
        /// </summary>
        bool HasIcon { get; set; }

        /// <summary>
        /// Expand this node, as well as all children nodes.
        /// </summary>
        void ExpandAll();

        /// <summary>
        /// Collapse this node, as well as all children nodes.
        /// </summary>
        void CollapseAll();
    }
}

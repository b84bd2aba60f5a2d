/*
 * Provides a generic tree node for view models. It raises change notifications for its name,
 * selection, expansion and visibility, and it keeps the tree linked by setting Parent on each item
 * added to Children. Selecting or expanding a node expands its ancestors up to the root, while
 * ExpandAll and CollapseAll walk down through the whole subtree.
 */
namespace UiPath.Workflow
{
    using Caliburn.Micro;
    using System.Collections.Specialized;
    using System.Linq.Expressions;

    /// <summary>
    /// T is the concrete node type. The Children handler casts each added item to
    /// BaseTreeItem&lt;T&gt; and casts this node to T, so every node must be both, or the cast
    /// throws InvalidCastException.
    /// </summary>
    public class BaseTreeItem<T> : PropertyChangedBase, ITreeItem<T> where T : ITreeItem<T>
    {
        private string _displayName;
        private bool _isSelected;
        private bool _isExpanded;
        private bool _isVisible;
        public T Parent { get; internal set; }

        public BindableCollection<T> Children { get; internal set; }

        public virtual string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    NotifyOfPropertyChange(() => DisplayName);
                }
            }
        }

        public virtual  bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value == _isSelected)
                {
                    return;
                }
                _isSelected = value;
                // Selecting a node expands its Parent, and that Parent's IsExpanded setter expands
                // its own Parent in turn. Selecting a grandchild therefore opens the parent and
                // then the grandparent, so the node can be reached in the view.
                if (value && Parent != null)
                {
                    var x = Parent;
                    x.IsExpanded = true;
                }
                NotifyOfPropertyChange(() => IsSelected);
            }
        }

        public virtual  bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (value == _isExpanded)
                {
                    return;
                }
                _isExpanded = value;
                NotifyOfPropertyChange(() => IsExpanded);
                // Expansion climbs the tree until it meets an ancestor that is already expanded,
                // where the early return stops it. Collapsing never travels upward.
                if (_isExpanded && Parent != null)
                {
                    T x = Parent;
                    x.IsExpanded = true;
                }
            }
        }

        public virtual bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (value == _isVisible)
                {
                    return;
                }
                _isVisible = value;
                NotifyOfPropertyChange(() => IsVisible);
            }
        }

        public bool HasIcon { get; set; }

        public bool HasChildren => Children != null && Children.Count > 0;

        public virtual void CollapseAll()
        {
            IsExpanded = false;

            if (Children == null)
            {
                return;
            }

            foreach (var child in Children)
            {
                child.CollapseAll();
            }
        }

        public virtual  void ExpandAll()
        {
            IsExpanded = true;

            if (Children == null)
            {
                return;
            }

            foreach (var child in Children)
            {
                child.ExpandAll();
            }
        }

        public BaseTreeItem()
        {
            _isVisible = true;
            Children = new BindableCollection<T>();
            Children.CollectionChanged += Children_CollectionChanged;
        }

        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add actions are handled; items taken out of Children keep their Parent
            // reference.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (object item in e.NewItems)
                {
                    ((BaseTreeItem<T>)item).Parent = (T)(object)this;
                }
            }
        }

        public BaseTreeItem(T parent)
        {
            _isVisible = true;
            Children = new BindableCollection<T>();
            // Parent is set here for a node made before it is added anywhere. Adding the node to a
            // Children collection later sets Parent again through the handler.
            Parent = parent;
            Children.CollectionChanged += Children_CollectionChanged;
        }
    }
}

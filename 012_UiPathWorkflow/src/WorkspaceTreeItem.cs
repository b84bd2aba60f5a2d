/*
 * Represents a workspace file or folder as a node in a searchable tree. The icon is looked up
 * lazily from the path, and the display name is the file name without its extension. Searching
 * forces the node open. GetSearchResults restores the previous expansion afterwards, while
 * SearchText leaves the node expanded. A shared placeholder node, made with the parameterless
 * constructor, is recognised by reference through IsDummyNode.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using UiPath.Workflow.Search;

namespace UiPath.Workflow
{
    public class WorkspaceTreeItem : SearchableTreeItem<WorkspaceTreeItem>
    {
        public string Path { get; protected set; }

        public ImageSource Icon
        {
            get
            {
                // Looked up on the first read and cached, so a later change to Path does not
                // refresh the icon.
                if (_icon == null)
                {
                    _icon = WorkspaceIconManager.GetWorkspaceItemIcon(Path);
                }
                return _icon;
            }
        }
        private ImageSource _icon;

        public ImageSource OverlayIcon
        {
            get
            {
                return _overlayIcon;
            }
            set
            {
                if (value != _overlayIcon)
                {
                    _overlayIcon = value;
                    NotifyOfPropertyChange(() => OverlayIcon);
                }
            }
        }
        private ImageSource _overlayIcon;

        public override string DisplayName
        {
            get
            {
                // For example, "C:\\proj\\Main.xaml" shows as "Main".
                return System.IO.Path.GetFileNameWithoutExtension(Path);
            }
        }

        public WorkspaceTreeItem(string path, WorkspaceTreeItem parent = null) : base(parent)
        {
            this.Path = path;
            NotifyOfPropertyChange(() => DisplayName);
            NotifyOfPropertyChange(() => Path);
        }

        /// <summary>
        /// Don't use
        /// This should exists because Workspace will be serialized
        /// </summary>
        public WorkspaceTreeItem() : base(null)
        {
        }

        /// <summary>
        /// Recurses up to the root and returns the ancestors root first. For a grandchild this is
        /// [root, parent], and for a root it is an empty list.
        /// </summary>
        public List<WorkspaceTreeItem> GetParents()
        {
            if (this.Parent == null)
            {
                return new List<WorkspaceTreeItem>();
            }

            List<WorkspaceTreeItem> parents = this.Parent.GetParents();
            parents.Add(this.Parent);
            return parents;
        }

        public override bool SearchText(string text)
        {
            IsExpanded = true;
            return base.SearchText(text);
        }

        public override List<ISearchResult> GetSearchResults(string text, SearchOptions option)
        {
            // The node is expanded only while results are collected, then its earlier state is put
            // back.
            var currentStatus = IsExpanded;
            IsExpanded = true;
            var results = base.GetSearchResults(text, option);
            IsExpanded = currentStatus;
            return results;
        }

        /// <summary>
        /// One shared instance for the whole type, created with the parameterless constructor and
        /// so with no parent and no path.
        /// </summary>
        protected static WorkspaceTreeItem DummyNode { get; private set; } = new WorkspaceTreeItem();

        // Replacement for ReferenceEquals
        public bool IsDummyNode() => (object)this == DummyNode;
    }
}

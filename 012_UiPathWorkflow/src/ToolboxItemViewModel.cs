/*
 * Base for toolbox tree nodes, built on the parent links of SearchableTreeItem. It derives a
 * dotted path from the display names of a node's ancestors and sets visibility and expansion
 * during search. It also walks the parent chain to list a node's ancestors and find its root.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UiPath.Workflow
{
    public abstract class ToolboxItemViewModel : SearchableTreeItem<ToolboxItemViewModel>
    {
        public abstract ToolboxItemViewModel Clone();

        /// <summary>
        /// The root has no path and is left out of its children's paths: under a root, category
        /// "App" gives "App" and its child "Click" gives "App.Click". The path is rebuilt
        /// recursively on each read.
        /// </summary>
        public string ToolboxPath
        {
            get
            {
                if (this.Parent == null)
                {
                    return null;
                }

                if (this.Parent.ToolboxPath == null)
                {
                    return this.DisplayName;
                }
                else
                {
                    return this.Parent.ToolboxPath + "." + this.DisplayName;
                }
            }
        }

        protected ToolboxItemViewModel(ToolboxItemViewModel parent = null)
            : base(parent)
        {
        }

        public virtual string GetNodeInfo()
        {
            return this.DisplayName;
        }

        public override bool SearchText(string text)
        {
            // Children are searched first and unconditionally, so their visibility is updated even
            // when this node itself matches.
            bool matchFound = this.SearchChildren(text);
            matchFound = this.SearchDisplayName(text) || matchFound;

            if (!matchFound)
            {
                // When neither the children nor the name match, the full path is checked
                // case-insensitively, so a query like "App.Cl" can match across levels.
                if (!string.IsNullOrWhiteSpace(this.ToolboxPath))
                {
                    matchFound = this.ToolboxPath.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) >= 0;
                }
            }

            // Visibility and expansion move together: matching nodes show and open, and all other
            // nodes hide.
            this.IsExpanded = this.IsVisible = matchFound;
            return matchFound;
        }

        public List<ToolboxItemViewModel> GetParents()
        {
            // If we don't have a parent
            // return an empty collection
            if (this.Parent == null)
            {
                return new List<ToolboxItemViewModel>();
            }

            //Create a list of our parents
            var parents = this.Parent.GetParents();
            parents.Add(this.Parent);
            return parents;
        }

        public ToolboxItemViewModel GetRoot()
        {
            var parents = this.GetParents();

            // If we don't have any parents, return ourselves.
            if (parents.Count == 0)
            {
                return this;
            }

            return parents.First();
        }
    }
}

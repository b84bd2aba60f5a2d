/*
 * Builds and edits a tree of toolbox view models, in which each category node holds its
 * subcategories and then its activities in Children. The constructor recursively mirrors a
 * ToolboxItemCategory, logging and skipping any item whose view model fails to build. The add
 * methods keep subcategories grouped ahead of activities. The removal methods walk the tree
 * depth-first, delete matching activities and prune any category left without children. Clone
 * builds a fresh root from a ToolboxItemCategory made from this node.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UiPath.Workflow
{
    public sealed class CategoryViewModel : ToolboxItemViewModel
    {
        /// <summary>
        /// Creates a root node, one with no parent category.
        /// </summary>
        public CategoryViewModel(ToolboxItemCategory category) : this(category, null) { }

        public CategoryViewModel(ToolboxItemCategory category, CategoryViewModel parent) : base(parent)
        {
            this.DisplayName = category.DisplayName;
            ResetDisplayText();
            // Subcategories are added before activities, so a freshly built node lists all its
            // CategoryViewModel children first; AddSubcategory relies on that grouping.
            foreach (ToolboxItemCategory item in category.Subcategories)
            {
                // A subcategory that throws while building is traced and skipped, and its siblings
                // still load.
                try
                {
                    this.Children.Add(new CategoryViewModel(item, this));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Adding category " + ex.ToString());
                }
            }

            foreach (ToolboxItemActivity item in category.Activities)
            {
                try
                {
                    this.Children.Add(new ActivityViewModel(item));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Adding activity: " + ex.ToString());
                }
            }
        }

        public void AddActivity(ToolboxItemActivity activity)
        {
            // Children may be null here, so it is created on first use.
            if (this.Children == null)
            {
                this.Children = new Caliburn.Micro.BindableCollection<ToolboxItemViewModel>();
            }

            // Only direct children are checked for duplicates, matched by ActivityType; nested
            // categories are not searched. A category child yields null through the ?. and never
            // matches, since the activity's type is non-null.
            if (this.Children.FirstOrDefault(x => (x as ActivityViewModel)?.ActivityType == activity.ActivityType) == null)
            {
                this.Children.Add(new ActivityViewModel(activity));
            }
        }

        /// <summary>
        /// Inserts right after the last CategoryViewModel child so subcategories stay ahead of
        /// activities. For example, [CatA, CatB, Act1] puts the last category at index 1, so the
        /// new one goes to index 2: [CatA, CatB, New, Act1]. With no category children, index 0
        /// places it first.
        /// </summary>
        public void AddSubcategory(ToolboxItemViewModel category)
        {
            if (this.Children == null)
            {
                this.Children = new Caliburn.Micro.BindableCollection<ToolboxItemViewModel>();
                this.Children.Add(category);
                return;
            }

            var lastSubcategory = this.Children.LastOrDefault(x => (x as CategoryViewModel) != null);
            int index = 0;
            if (lastSubcategory != null)
            {
                index = this.Children.IndexOf(lastSubcategory) + 1;
            }

            this.Children.Insert(index, category);
        }

        /// <summary>
        /// Finds a direct child category by exact DisplayName, or creates one with this node as
        /// parent and places it through AddSubcategory. An activity with the same name is never
        /// returned.
        /// </summary>
        public CategoryViewModel GetSubcategory(string name)
        {
            var subcategory = this.Children.FirstOrDefault(x => { return x.DisplayName == name && (x as CategoryViewModel) != null; }) as CategoryViewModel;
            if (subcategory == null)
            {
                var newSubcategory = new CategoryViewModel(new ToolboxItemCategory(name), this);
                AddSubcategory(newSubcategory);
                return newSubcategory;
            }
            return subcategory;
        }

        /// <summary>
        /// Each segment of the dotted path except the last names a nested subcategory, and the
        /// activity itself is matched by activityType, not by its name. For example,
        /// "Data_Table.Read.X" looks up "Data Table", recurses with "Read.X", then "X", where the
        /// child of activityType is removed. Empty segments are dropped, so "A..B" acts like "A.B".
        /// </summary>
        public void RemoveActivity(string activityPath, Type activityType)
        {
            var s = activityPath.Split('.').Where(x => { return !string.IsNullOrWhiteSpace(x); }).ToArray();
            if (s.Length == 1)
            {
                var activity = this.Children.FirstOrDefault(x => { return (x as ActivityViewModel)?.ActivityType == activityType; });
                if (activity != null)
                {
                    this.Children.Remove(activity);
                }
            }
            else
            {
                // An underscore in a path segment stands for a space in the category's
                // DisplayName.
                string subcategoryName = s[0].Replace("_", " ");
                var subcategory = this.Children.FirstOrDefault(x => { return x.DisplayName == subcategoryName && (x as CategoryViewModel) != null; }) as CategoryViewModel;
                if (subcategory != null)
                {
                    activityPath = string.Join(".", s, 1, s.Length - 1);
                    subcategory.RemoveActivity(activityPath, activityType);
                    // A subcategory that this removal left empty is pruned as well, and the
                    // pruning cascades upward as each recursive call returns.
                    if (!subcategory.HasChildren)
                    {
                        this.Children.Remove(subcategory);
                    }
                }
            }
        }

        public void RemoveActivitiesFromAssembly(string assemblyPath)
        {
            // Walks backwards so that Remove and RemoveAt never shift the indexes still to be
            // visited.
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                if (Children.ElementAt(i) is CategoryViewModel)
                {
                    var category = Children.ElementAt(i) as CategoryViewModel;
                    category.RemoveActivitiesFromAssembly(assemblyPath);
                    if (!category.HasChildren)
                    {
                        this.Children.Remove(category);
                    }
                }
                else
                {
                    // Any exception while reading the activity's type or assembly is swallowed,
                    // and that child stays in place.
                    try
                    {
                        var activity = Children.ElementAt(i) as ActivityViewModel;
                        // Dynamic assemblies have no file location, so they are excluded before
                        // the full path is compared by exact string equality.
                        if (activity != null && !activity.ActivityType.Assembly.IsDynamic && assemblyPath.Equals(activity.ActivityType.Assembly.Location))
                        {
                            Children.RemoveAt(i);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Same backward walk as RemoveActivitiesFromAssembly, but an activity matches when the
        /// folder holding its assembly equals directoryPath exactly. For example, "C:\lib\a.dll"
        /// gives "C:\lib", so assemblies in subfolders of directoryPath do not match.
        /// </summary>
        public void RemoveActivitiesFromReferenceDirectory(string directoryPath)
        {
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                if (Children.ElementAt(i) is CategoryViewModel)
                {
                    var category = Children.ElementAt(i) as CategoryViewModel;
                    category.RemoveActivitiesFromReferenceDirectory(directoryPath);
                    if (!category.HasChildren)
                    {
                        this.Children.Remove(category);
                    }
                }
                else
                {
                    try
                    {
                        var activity = Children.ElementAt(i) as ActivityViewModel;
                        if (activity != null && directoryPath.Equals(Path.GetDirectoryName(activity.ActivityType.Assembly.Location)))
                        {
                            Children.RemoveAt(i);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Prunes categories that are empty, or become empty after their own recursive pruning;
        /// activities are never removed here. A node with no children returns at once.
        /// </summary>
        public void RemoveEmptyCategories()
        {
            if (!HasChildren) return;

            for (int i = this.Children.Count - 1; i >= 0; i--)
            {
                var category = Children.ElementAt(i) as CategoryViewModel;
                if (category != null)
                {
                    category.RemoveEmptyCategories();
                    if (!category.HasChildren)
                    {
                        this.Children.Remove(category);
                    }
                }
            }
        }

        public override ToolboxItemViewModel Clone()
        {
            // The clone is built without a parent, so it is a new root.
            return new CategoryViewModel(new ToolboxItemCategory(this));
        }
    }
}

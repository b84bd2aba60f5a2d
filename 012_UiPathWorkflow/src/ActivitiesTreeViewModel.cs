/*
 * Keeps the toolbox's activity tree as a collection of top-level categories, and the first of them
 * serves as the root. Activities are filed under that root by a dotted category path built from
 * each type. Add and remove split that path into a top category, nested subcategories and an item
 * name, then hand the work to CategoryViewModel. The tree is loaded from XML text or a file and
 * saved back with XmlSerializer as a list of ToolboxItemCategory. Search, expand and collapse are
 * forwarded to each top-level item, and most operations trace exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using Humanizer;
using UiPath.Workflow.Properties;

// ReSharper disable once CheckNamespace
namespace UiPath.Workflow
{
    /// <summary>
    /// Activities tree data model
    /// </summary>
    public class ActivitiesTreeViewModel
    {
        #region Properties
        /// <summary>
        /// Returns the root element (Activities)
        /// </summary>
        public ToolboxItemViewModel Root => Categories.FirstOrDefault();

        /// <summary>
        /// Gets the categories.
        /// </summary>
        public BindableCollection<ToolboxItemViewModel> Categories { get; internal set; }

        /// <summary>
        /// Gets the name of the saved file
        /// </summary>
        public string SavedXmlFile { get; internal set; }
        #endregion


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ActivitiesTreeViewModel" /> class.
        /// </summary>
        public ActivitiesTreeViewModel(string xmlFile = null)
        {
            // The tree starts empty, so Root is null until a category is added or loaded, and
            // AddActivity and RemoveActivity both need Root.
            Categories = new BindableCollection<ToolboxItemViewModel>();
            // This is the fallback target for SaveToFile and the source for LoadFromXml; a null
            // value disables both.
            SavedXmlFile = xmlFile;
        }
        #endregion


        #region Methods

        /// <summary>
        /// Builds an activity's dotted path from the given prefix, else the type's CategoryPath,
        /// else its namespace, then appends the display name.
        /// </summary>
        private static string GenerateActivityCategoryPath(Type activityType, string startingPath = null)
        {
            startingPath = startingPath ?? (activityType.CategoryPath() ?? activityType.Namespace);
            var name = activityType.DisplayName();
            // Without a display name, the CLR name is used minus any generic arity suffix and
            // humanized in title case, so MyActivity becomes "My Activity".
            if (string.IsNullOrWhiteSpace(name))
                name = activityType.Name.Split('`')[0].Humanize(LetterCasing.Title);
            // Example: namespace Foo.Bar and name My Activity give "Foo.Bar.My Activity". A null
            // prefix concatenates as empty and gives ".My Activity", which the callers' split
            // reduces to one segment.
            startingPath += "." + name;

            return startingPath;
        }

        /// <summary>
        /// Remove specific activity
        /// </summary>
        /// <param name="activityType"></param>
        public void RemoveActivity(Type activityType)
        {
            // The first path segment selects the top category under Root. Blank segments from
            // leading or doubled dots are discarded.
            var result = GenerateActivityCategoryPath(activityType);
            var strings = result.Split('.')
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
            var categoryName = strings[0];
            // Underscores in the top segment stand for spaces in category display names.
            categoryName = categoryName.Replace("_", " ");
            var rootCategory =
                Root.Children.FirstOrDefault(x => x.DisplayName == categoryName && x is CategoryViewModel) as CategoryViewModel;
            if (rootCategory != null)
            {
                // The remaining segments, including the activity name, are rejoined and passed
                // down, so "Foo.Bar.My Activity" becomes "Bar.My Activity" inside category Foo. If
                // the top category is absent, nothing happens.
                result = string.Join(".", strings, 1, strings.Length - 1);

                rootCategory.RemoveActivity(result, activityType);
            }
        }

        /// <summary>
        /// Add specific activity
        /// </summary>
        /// <param name="activityType"></param>
        /// <param name="categoryPath"></param>
        /// <param name="useDefaultIcon"></param>
        public void AddActivity(Type activityType, string categoryPath = null,
            bool useDefaultIcon = false)
        {
            // A given categoryPath replaces the type's own category prefix, and the display name
            // is still appended to it.
            categoryPath = GenerateActivityCategoryPath(activityType, categoryPath);

            var strings = categoryPath.Split('.')
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
            var categoryName = strings[0];
            // The last segment is the item's label, and the segments between the first and the
            // last name nested subcategories.
            var toolboxItemName = strings[strings.Length - 1];
            categoryName = categoryName.Replace("_", " ");
            // Root must exist here because its Children are searched; with an empty Categories
            // this line throws.
            var rootCategory =
                Root.Children.FirstOrDefault(x => x.DisplayName == categoryName && x is CategoryViewModel) as CategoryViewModel;
            if (rootCategory == null)
            {
                rootCategory = new CategoryViewModel(new ToolboxItemCategory(categoryName));
                // If a Snippets category exists among Categories, the new category is inserted at
                // index Categories.Count - 1 of Root's children instead of being appended.
                if (GetCategory(Resources.SnippetsCategoryName) != null)
                    Root.Children.Insert(Categories.Count - 1, rootCategory);
                else
                    Root.Children.Add(rootCategory);
            }

            // Descends through each middle segment, so "Foo.Bar.Baz.My Activity" goes to Bar and
            // then Baz. With only two segments the loop does not run and the activity lands in the
            // top category.
            for (var i = 1; i <= strings.Length - 2; i++)
            {
                var displayName = strings[i].Replace("_", " ");

                rootCategory = rootCategory.GetSubcategory(displayName);
            }

            rootCategory.AddActivity(new ToolboxItemActivity(activityType, toolboxItemName, useDefaultIcon));
        }

        /// <summary>
        /// Add a new toolbox category in the Root toolbox view model
        /// </summary>
        /// <param name="category"></param>
        public void AddCategory(ToolboxItemCategory category)
        {
            try
            {
                // A failure while wrapping a category is traced and that category is skipped, so
                // Load still adds the remaining ones.
                Categories.Add(new CategoryViewModel(category));
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Remove empty Categories from view model as a recursive function
        /// </summary>
        public void RemoveEmptyCategories()
        {
            try
            {
                // Only CategoryViewModel items are pruned; the null-conditional call skips other
                // top-level items.
                foreach (var treeItem in Categories)
                {
                    (treeItem as CategoryViewModel)?.RemoveEmptyCategories();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Removes all the activities, which belong to a specific assembly, from all categories
        /// </summary>
        /// <param name="assemblyPath">The path to the assembly</param>
        public void RemoveActivitiesFromAssembly(string assemblyPath)
        {
            try
            {
                // Work is delegated to each top-level category. An exception in one stops the rest
                // of the loop but is only traced.
                foreach (var treeItem in Categories)
                {
                    (treeItem as CategoryViewModel)?.RemoveActivitiesFromAssembly(assemblyPath);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Save activities tree to xml view model using XmlSerializer.
        /// </summary>
        /// <param name="filePath"></param>
        public void SaveToFile(string filePath = null)
        {
            // Pruning runs first, even when no path is available and the method returns without
            // writing.
            RemoveEmptyCategories();
            if (filePath == null) filePath = SavedXmlFile;
            if (filePath == null) return;

            try
            {
                var categories = new List<ToolboxItemCategory>();
                foreach (var viewmodel in Categories)
                {
                    // Each view model is converted back to the serializable ToolboxItemCategory
                    // form before writing.
                    categories.Add(new ToolboxItemCategory(viewmodel as CategoryViewModel));
                }

                // StreamWriter overwrites any existing file. IO and serialization errors are
                // traced, not rethrown.
                using (var stream =
                    new StreamWriter(filePath))
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<ToolboxItemCategory>));
                    serializer.Serialize(stream, categories);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Save activities tree to xaml: " + e.ToString());
            }
        }

        /// <summary>
        /// Clears categories
        /// </summary>
        public void Clear()
        {
            Categories.Clear();
        }

        public void CollapseAll()
        {
            // Search state is cleared before every category is collapsed.
            ClearSearch();
            foreach (var category in Categories)
            {
                category.CollapseAll();
            }
        }

        public void ExpandAll()
        {
            // Search state is cleared before every category is expanded.
            ClearSearch();
            foreach (var category in Categories)
            {
                category.ExpandAll();
            }
        }

        /// <summary>
        /// Clears search results if any
        /// </summary>
        public void ClearSearch()
        {
            foreach (var viewmodel in Categories)
            {
                viewmodel.ClearSearch();
            }
        }

        /// <summary>
        /// Searchs the specified text.
        /// </summary>
        /// <param name="text">The text.</param>
        public bool SearchText(string text)
        {
            var hasResults = false;
            foreach (var viewmodel in Categories)
            {
                // The search runs on every category, even after an earlier match, because the call
                // comes before the || and each category updates its own visibility.
                viewmodel.SearchText(text);
                // The result is true when at least one category is visible after filtering.
                hasResults = hasResults || viewmodel.IsVisible;
            }

            return hasResults;
        }

        /// <summary>
        /// Loads categories from Resource.
        /// </summary>
        /// <param name="resource"></param>
        public void LoadFromResource(string resource)
        {
            // Null or empty text leaves the tree unchanged.
            if (string.IsNullOrEmpty(resource))
                return;

            using (StringReader reader = new StringReader(resource))
            {
                Load(reader);
            }
        }

        /// <summary>
        /// Loads categories from Xml.
        /// </summary>
        /// <returns>True if Categories saved in the xml were found, otherwise False</returns>
        public bool LoadFromXml()
        {
            // A missing path or file returns false without touching the tree.
            if (SavedXmlFile == null || !File.Exists(SavedXmlFile))
                return false;

            using (StreamReader reader = new StreamReader(SavedXmlFile))
            {
                Load(reader);
            }

            // The count includes any categories present before the load, because Load appends
            // rather than replaces.
            return Categories.Count > 0;
        }

        private void Load(TextReader reader)
        {
            try
            {
                // Loaded categories are appended through AddCategory, so the first one becomes
                // Root if the tree was empty.
                var categories = LoadCategoriesFromXml(reader);
                foreach (var category in categories)
                {
                    AddCategory(category);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        private CategoryViewModel GetCategory(string displayName)
        {
            // Only top-level items are searched, not nested subcategories.
            return Categories.FirstOrDefault(x => x is CategoryViewModel && x.DisplayName == displayName) as CategoryViewModel;
        }

        private static List<ToolboxItemCategory> LoadCategoriesFromXml(TextReader reader)
        {
            var root = new List<ToolboxItemCategory>();
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<ToolboxItemCategory>));
                // If deserialization throws, the error is traced and the empty list created above
                // is returned, so nothing is added.
                root = serializer.Deserialize(reader) as List<ToolboxItemCategory>;
                reader.Close();
            }
            catch (Exception e)
            {
                Trace.TraceError("Load Activities From Xml " + e.ToString());
            }

            return root;
        }
        #endregion
    }
}

/*
 * A toolbox tree node serialized to XML as a named Category element holding nested subcategories
 * and activity entries. It can be built empty, from a name, or recursively from a category view
 * model. GetSubcategory finds or creates a child by name, so callers can build nested paths one
 * step at a time.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace UiPath.Workflow
{
    [XmlType("Category")]
    public class ToolboxItemCategory
    {
        /// <summary>
        /// Every constructor creates both lists, so IsEmpty and the Add methods can rely on them
        /// being non-null.
        /// </summary>
        [XmlArray("Subcategories")]
        public List<ToolboxItemCategory> Subcategories { get; private set; }

        [XmlArray("Activities")]
        public List<ToolboxItemActivity> Activities { get; private set; }

        [XmlAttribute("DisplayName")]
        public string DisplayName { get; set; }

        public bool IsEmpty
        {
            get
            {
                // Only direct content counts: a category holding just an empty subcategory is not
                // empty.
                return (this.Activities.Count == 0 && this.Subcategories.Count == 0);
            }
        }

        public ToolboxItemCategory()
        {
            this.DisplayName = null;
            this.Activities = new List<ToolboxItemActivity>();
            this.Subcategories = new List<ToolboxItemCategory>();
        }

        public ToolboxItemCategory(string displayName)
        {
            this.DisplayName = displayName;
            this.Activities = new List<ToolboxItemActivity>();
            this.Subcategories = new List<ToolboxItemCategory>();
        }

        public ToolboxItemCategory(CategoryViewModel categoryViewModel)
        {
            this.DisplayName = categoryViewModel.DisplayName;
            this.Activities = new List<ToolboxItemActivity>();
            this.Subcategories = new List<ToolboxItemCategory>();

            // Copies the view model tree recursively. Children that are category view models
            // become nested categories, and every other child is taken as an activity view model
            // whose entry is added in the original order.
            if (categoryViewModel.HasChildren)
            {
                foreach (var child in categoryViewModel.Children)
                {
                    var subCategoryViewModel = child as CategoryViewModel;
                    if (subCategoryViewModel != null)
                    {
                        this.Subcategories.Add(new ToolboxItemCategory(subCategoryViewModel));
                    }
                    else
                    {
                        var activityViewModel = child as ActivityViewModel;
                        this.Activities.Add(activityViewModel?.ToolboxItemActivity);
                    }
                }
            }
        }

        public void AddCategory(ToolboxItemCategory category)
        {
            this.Subcategories.Add(category);
        }

        public void AddActivity(Type activityType, string displayName, bool useDefaultIcon = false)
        {
            var mappingActivity = new ToolboxItemActivity(activityType, displayName, useDefaultIcon);
            this.Activities.Add(mappingActivity);
        }

        /// <summary>
        /// Passing no display name leaves it null, so the entry derives its name from the type on
        /// first read.
        /// </summary>
        public void AddActivity(Type activityType, bool useDefaultIcon = false)
        {
            var mappingActivity = new ToolboxItemActivity(activityType, null, useDefaultIcon);
            this.Activities.Add(mappingActivity);
        }

        public ToolboxItemCategory GetSubcategory(string name)
        {
            // Names match exactly and case-sensitively, and the first match wins. A missing name
            // creates and appends a new child, so repeated calls return the same instance; for
            // example, GetSubcategory("Excel").GetSubcategory("Read") builds two levels only once.
            var cat = this.Subcategories.FirstOrDefault(x => x.DisplayName == name);

            if (cat == null)
            {
                cat = new ToolboxItemCategory(name);
                this.AddCategory(cat);
            }

            return cat;
        }
    }
}

/*
 * Exports the activities of a toolbox tree to an Excel workbook with two sheets: one row per
 * activity and one row per documented property. ExtractToExcelFile writes the header rows, then
 * walks the same tree twice, depth-first. SaveItemInfoToExcelFile fills the Activities sheet, and
 * SavePropertiesToExcel fills the Properties sheet through SavePropertyInfoToExcelFile, which
 * recurses into expandable property types. Only leaf nodes that are ActivityViewModel instances
 * produce rows; nodes with children are walked but never written themselves. Nothing is written to
 * the file until the final Save, after both walks finish.
 */
using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using UiPath.Workflow.ViewModels;
using UiPath.Workflow.Utilities;

namespace UiPath.Workflow.Documentation
{
    using System.Activities.Presentation;
    using System.ComponentModel;
    using System.Diagnostics;

    internal static class ActivityDocumentationExtractor
    {
        /// <summary>
        /// The package is bound to filePath, so Save writes there; an exception from either walk
        /// leaves the file unsaved.
        /// </summary>
        public static void ExtractToExcelFile(string filePath, ToolboxItemViewModel root)
        {
            using (var excelApp = new ExcelPackage(new FileInfo(filePath)))
            {
                var workbook = excelApp.Workbook;

                // activities sheet
                var activitiesSheet = ExcelDocumentHelper.AddSheet(workbook, "Activities");
                // Row 1 holds the headers and data rows come from GetNewRowIndex, so the column
                // numbers written further down must keep this order.
                ExcelDocumentHelper.SetValue(activitiesSheet, 1, 1, "Category");
                ExcelDocumentHelper.SetValue(activitiesSheet, 1, 2, "Activity Name");
                ExcelDocumentHelper.SetValue(activitiesSheet, 1, 3, "Type");
                ExcelDocumentHelper.SetValue(activitiesSheet, 1, 4, "Description");

                // properties sheet
                var propertiesSheet = ExcelDocumentHelper.AddSheet(workbook, "Properties");
                ExcelDocumentHelper.SetValue(propertiesSheet, 1, 1, "Activity Name");
                ExcelDocumentHelper.SetValue(propertiesSheet, 1, 2, "Type");
                ExcelDocumentHelper.SetValue(propertiesSheet, 1, 3, "Property Name");
                ExcelDocumentHelper.SetValue(propertiesSheet, 1, 4, "Property Category");
                ExcelDocumentHelper.SetValue(propertiesSheet, 1, 5, "Property Description");

                // save in files
                SaveItemInfoToExcelFile(activitiesSheet, root);
                SavePropertiesToExcel(propertiesSheet, root);

                excelApp.Save();
            }
        }

        /// <summary>
        /// Recurses down to the leaves, so rows appear in depth-first tree order; a leaf that is
        /// not an activity is skipped without a row.
        /// </summary>
        private static void SaveItemInfoToExcelFile(ExcelWorksheet sheet, ToolboxItemViewModel node)
        {
            if (node.HasChildren)
            {
                foreach (ToolboxItemViewModel childNode in node.Children)
                {
                    SaveItemInfoToExcelFile(sheet, childNode);
                }
            }
            else
            {
                ActivityViewModel activity = node as ActivityViewModel;
                if (activity == null)
                {
                    return;
                }

                var name = activity.DisplayName;
                var category = string.Empty;
                // The category is the toolbox path up to its last dot, e.g. "A.B.Delay" gives
                // "A.B"; a path with no dot leaves the category empty.
                if (activity.ToolboxPath.IndexOf(".") != -1)
                {
                    category = activity.ToolboxPath.Substring(0, activity.ToolboxPath.LastIndexOf("."));
                }

                // Cutting at the backtick drops generic arity, e.g. "Ns.AddToCollection`1" becomes
                // "Ns.AddToCollection"; non-generic names pass through unchanged.
                var type = activity.ActivityType.FullName.Split('`')[0];

                var rowIndex = ExcelDocumentHelper.GetNewRowIndex(sheet);
                ExcelDocumentHelper.SetValue(sheet, rowIndex, 1, category);
                ExcelDocumentHelper.SetValue(sheet, rowIndex, 2, name);
                ExcelDocumentHelper.SetValue(sheet, rowIndex, 3, type);
                ExcelDocumentHelper.SetValue(sheet, rowIndex, 4, activity.Description);
            }
        }

        /// <summary>
        /// Walks the tree the same way as SaveItemInfoToExcelFile, but writes one row for each
        /// browsable, non-hidden property of each activity.
        /// </summary>
        private static void SavePropertiesToExcel(ExcelWorksheet sheet, ToolboxItemViewModel node)
        {
            if (node.HasChildren)
            {
                foreach (ToolboxItemViewModel childNode in node.Children)
                {
                    SavePropertiesToExcel(sheet, childNode);
                }
            }
            else
            {
                ActivityViewModel activity = node as ActivityViewModel;
                if (activity == null)
                {
                    return;
                }

                // When the activity type implements IActivityTemplateFactory<T>, properties are
                // read from T instead; if that lookup throws, the empty catch keeps the activity
                // type itself.
                var typeToInspect = activity.ActivityType;
                try
                {
                    var generic = activity.ActivityType.GetInterfaces().FirstOrDefault(inter => inter.IsGenericType && inter.GetGenericTypeDefinition().IsAssignableFrom(typeof(IActivityTemplateFactory<>)));
                    if (generic != null)
                    {
                        typeToInspect = generic.GetGenericArguments()[0];
                    }
                }
                catch
                {
                }

                // A failure while reading properties is only traced: the remaining properties of
                // this activity are lost, but the walk continues with the other nodes.
                try
                {
                    var properties = TypeDescriptor.GetProperties(typeToInspect);

                    foreach (PropertyDescriptor property in properties)
                    {
                        if (property.IsBrowsable && !s_hiddenProps.Contains(property.Name))
                        {
                            SavePropertyInfoToExcelFile(property, sheet, activity);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Trace.TraceInformation(exc.ToString());
                }
            }
        }

        /// <summary>
        /// Expandable property types are not written as rows; their own browsable, non-hidden
        /// sub-properties are, with a dotted path built from parent display names (e.g. "Options"
        /// then "Timeout" writes "Options.Timeout"). Because parentPropertyPath is a parameter,
        /// extending it affects only this call and its recursion, not sibling properties.
        /// </summary>
        private static void SavePropertyInfoToExcelFile(PropertyDescriptor property, ExcelWorksheet sheet, ActivityViewModel node, string parentPropertyPath = null)
        {
            if (property.PropertyType.IsExpandableProperty())
            {
                if (parentPropertyPath == null)
                {
                    parentPropertyPath = property.DisplayName;
                }
                else
                {
                    parentPropertyPath = parentPropertyPath + "." + property.DisplayName;
                }

                var subProperties = TypeDescriptor.GetProperties(property.PropertyType);

                foreach (PropertyDescriptor subProperty in subProperties)
                {
                    if (subProperty.IsBrowsable && !s_hiddenProps.Contains(subProperty.Name))
                    {
                        SavePropertyInfoToExcelFile(subProperty, sheet, node, parentPropertyPath);
                    }
                }
            }
            else
            {
                var rowIndex = ExcelDocumentHelper.GetNewRowIndex(sheet);
                ExcelDocumentHelper.SetValue(sheet, rowIndex, 1, node.DisplayName);
                // Uses the same backtick trim as the Activities sheet, so both sheets show
                // matching type names.
                ExcelDocumentHelper.SetValue(sheet, rowIndex, 2, node.ActivityType.FullName.Split('`')[0]);

                if (parentPropertyPath == null)
                {
                    ExcelDocumentHelper.SetValue(sheet, rowIndex, 3, property.DisplayName);
                }
                else
                {
                    ExcelDocumentHelper.SetValue(sheet, rowIndex, 3, parentPropertyPath + "." + property.DisplayName);
                }

                ExcelDocumentHelper.SetValue(sheet, rowIndex, 4, property.Category);
                ExcelDocumentHelper.SetValue(sheet, rowIndex, 5, property.Description);
            }
        }

        /// <summary>
        /// Excluded at every level, for top-level properties and for sub-properties of expandable
        /// types alike.
        /// </summary>
        private static string[] s_hiddenProps = new[] { "Id", "DisplayName", "ResultType" };
    }
}

/*
 * Builds a documentation tree from workflow designer model items and writes it into an Excel
 * worksheet. AddNodeChildren resolves the node's activity (the Action of a flow step) and sorts
 * each of its model properties. FlowNode or State references go to SpecialProperties, non-empty
 * collections, dictionaries and activity or delegate-handler values become Children, and remaining
 * browsable properties go to Properties. SaveToExcelFile writes the node's info at its column and
 * recurses one column to the right, so indentation mirrors tree depth. Errors while reading a
 * property are traced or swallowed so the remaining properties are still processed.
 */
using System;
using System.Activities;
using System.Activities.Presentation.Model;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using OfficeOpenXml;
using UiPath.Workflow.Designer.Extensions;
using UiPath.Workflow.Utilities;


namespace UiPath.Workflow.Documentation
{
    class WorkflowTreeNode
    {
        public List<WorkflowTreeNode> Children { get; set; }

        public ModelItem TreeNodeModelItem { get; set; }

        public string ItemType { get; set; }

        public virtual string DisplayName { get; set; }

        public bool HasChildren
        {
            get
            {
                return Children != null && Children.Count > 0;
            }
        }

        /// <summary>
        /// AddNodeChildren replaces Children and Properties but not this list, so calling it again
        /// on the same node adds special properties to the existing entries.
        /// </summary>
        public List<SpecialPropertyNode> SpecialProperties { get; private set; }
        public List<PropertyNode> Properties { get; private set; }
        public WorkflowTreeNode()
        {
            Children = new List<WorkflowTreeNode>();
            Properties = new List<PropertyNode>();
            SpecialProperties = new List<SpecialPropertyNode>();
        }

        /// <summary>
        /// Any exception while reading the Action property yields null, which
        /// AddModelItemProperties treats as nothing to add.
        /// </summary>
        public ModelItem GetActivityModelItem()
        {
            try
            {
                if (TreeNodeModelItem != null && TreeNodeModelItem.IsFlowStep())
                    //if this is a Flow step; we want to work with the model item of the activity
                    return TreeNodeModelItem.Properties["Action"].Value;
                return TreeNodeModelItem;
            }
            catch
            {
                return null;
            }
            
        }

        public virtual void AddNodeChildren()
        {
            Children = new List<WorkflowTreeNode>();
            Properties = new List<PropertyNode>();
            AddModelItemProperties(GetActivityModelItem());
        }

        /// <summary>
        /// Output order is fixed: node info first, then special properties, plain properties and
        /// children; a node at column 2 writes all three groups at column 3 and its children's
        /// groups at column 4.
        /// </summary>
        public virtual void SaveToExcelFile(ExcelWorksheet sheet, int column = 1)
        {
            ExcelDocumentHelper.SetValue(sheet, column, GetNodeInfo());
            
            if (SpecialProperties != null)
            {
                foreach (SpecialPropertyNode property in SpecialProperties)
                {
                    property.SaveToExcelFile(sheet, column + 1);
                }
            }

            if (Properties != null)
            {
                foreach (PropertyNode property in Properties)
                {
                    property.SaveToExcelFile(sheet, column + 1);
                }
            }

            if (HasChildren)
            {
                foreach (WorkflowTreeNode node in Children)
                {
                    node.SaveToExcelFile(sheet, column + 1);
                }
            }
        }

        public virtual string GetNodeInfo()
        {
            return DisplayName;
        }

        /// <summary>
        /// Checks run in order and the first match wins: FlowNode/State, then collection,
        /// dictionary and activity attempts; only a property none of them claims reaches
        /// Properties, and only if browsable. DisplayName and Id are never listed, and any
        /// exception is traced so later properties still run.
        /// </summary>
        void AddProperty(ModelProperty property, ModelItem activityModelItem)
        {
            try
            {
                if (property.Name == "DisplayName" || property.Name == "Id")
                    return;

                // BaseType looks only one inheritance level up, so a type deriving from a subclass
                // of FlowNode or State is not matched here.
                if (property.PropertyType == typeof(FlowNode) ||
                    property.PropertyType == typeof(State) ||
                    property.PropertyType.BaseType == typeof(FlowNode) ||
                    property.PropertyType.BaseType == typeof(State))
                {
                    SpecialProperties.Add(new SpecialPropertyNode(GetPropertyName(property), property.Value));
                    return;
                }

                if (TryAddCollectionNode(property, activityModelItem) || 
                    TryAddDictionaryNode(property, activityModelItem) ||
                    TryAddActivityPropertyNode(property, activityModelItem))
                {
                    return;
                }

                if (property.IsBrowsable)
                    Properties.Add(new PropertyNode(property));
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
            }

        }

        /// <summary>
        /// An empty collection returns false, letting the property still be tried as a dictionary,
        /// an activity or a plain property.
        /// </summary>
        bool TryAddCollectionNode(ModelProperty property, ModelItem activityModelItem)
        {
            if (!property.IsCollection)
                return false;

            var collection = activityModelItem.Properties[property.Name].Collection;
            if (collection == null)
                return false;

            var collectionNode = new ModelItemCollectionNode(GetPropertyName(property), collection);

            if (collectionNode.HasChildren)
            {
                Children.Add(collectionNode);
                return true;
            }
            return false;
        }

        bool TryAddDictionaryNode(ModelProperty property, ModelItem activityModelItem)
        {
            if (!property.IsDictionary)
                return false;

            var dictionary = activityModelItem.Properties[property.Name].Dictionary;
            if (dictionary == null)
                return false;

            // As with collections, the node is kept only when it has entries.
            var dictionaryNode = new ModelItemDictionaryNode(GetPropertyName(property), dictionary);
            if (dictionaryNode.HasChildren)
            {
                Children.Add(dictionaryNode);
                return true;
            }
            return false;                
        }

        bool TryAddActivityPropertyNode(ModelProperty property, ModelItem activityModelItem)
        {
            try
            {
                var activityModelItemForProperty = activityModelItem.Properties[property.Name].Value;
                if (activityModelItemForProperty == null)
                    return false;

                // An activity delegate is replaced by its Handler activity; any other value counts
                // only when the declared type is exactly Activity, so properties typed as an
                // Activity subclass fall through.
                if (activityModelItemForProperty.IsActivityDelegate())
                    activityModelItemForProperty = activityModelItemForProperty.Properties["Handler"].Value;
                else if (!property.PropertyType.Equals(typeof(Activity)))
                    return false;

                if (activityModelItemForProperty != null)
                {
                    var activityNode = new ActivityPropertyNode(GetPropertyName(property), activityModelItemForProperty);
                    // The Try body of a TryCatch is inserted at index 0, so it comes before any
                    // child added earlier from the same activity.
                    if (property.Name == "Try" && property.Parent.IsTryCatch())
                        Children.Insert(0, activityNode);
                    else
                        Children.Add(activityNode);
                    return true;
                }
            }
            catch
            {                
            }
            // Reached for a null value, a non-activity type, a delegate with no handler, or an
            // exception while reading the property.
            return false;                
        }

        protected void AddModelItemProperties(ModelItem activityModelItem)
        {
            if (activityModelItem == null || activityModelItem.Properties == null)
                return;

            foreach (var modelProperty in activityModelItem.Properties)
            {
                AddProperty(modelProperty, activityModelItem);
            }
        }
        
        /// <summary>
        /// Uses dynamic binding to read ExpressionText; if that member is missing the binder throws
        /// and ToString of the expression is returned instead. A null argument or expression, or a
        /// failing ToString, gives an empty string.
        /// </summary>
        protected static string GetArgumentValue(Argument argument)
        {
            if (argument == null || argument.Expression == null)
                return string.Empty;

            try
            {
                dynamic arg = argument.Expression;
                try
                {
                    if (arg.ExpressionText != null)
                        return arg.ExpressionText.ToString();
                    else
                        return string.Empty;
                }
                catch
                {
                    return arg.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        protected string GetDisplayNamePropertyValue()
        {
            return GetPropertyValue("DisplayName");
        }

        protected string GetIdPropertyValue()
        {
            return GetPropertyValue("Id");
        }

        protected string GetPropertyValue(string propertyName)
        {
            try
            {
                if (TreeNodeModelItem != null)
                {
                    // Reads from the activity model item, so for a flow step this is the Action's
                    // value; a null activity item throws and is caught, giving null like a missing
                    // property.
                    var propertyModelItem = GetActivityModelItem().Properties.Find(propertyName);
                    if (propertyModelItem != null)
                        return propertyModelItem.ComputedValue.ToString();
                }
            }
            catch(Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
            return null;
        }

        protected static string GetPropertyName(ModelProperty property)
        {
            if (property == null)
                return null;

            // The first DisplayNameAttribute found overrides the raw property name; with none, the
            // model property name is used.
            var attributes = property.Attributes.OfType<System.ComponentModel.DisplayNameAttribute>();
            if(attributes.Count() > 0)
                return attributes.ElementAt(0).DisplayName;
            return property.Name;
        }
    }
}

/*
 * Turns workflow designer model items and their properties into one-line text descriptions for a
 * documentation tree whose nodes can be written to an Excel worksheet. ModelItemNode describes an
 * item by identifier, display name and type name. PropertyNode describes one property as "name =
 * value" and expands properties that have an expandable-object type converter into child nodes.
 * SpecialPropertyNode labels a named value that may or may not be a ModelItem. A PropertyNode is
 * not written to the sheet when its info text is empty.
 */
using System.Activities;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using UiPath.Workflow.Designer.Extensions;
using UiPath.Workflow.Utilities;
using OfficeOpenXml;
using System;

namespace UiPath.Workflow.Documentation
{
	sealed class ModelItemNode : WorkflowTreeNode
	{
		private string _displayName;

		public ModelItemNode(ModelItem activityModelItem)
		{
			TreeNodeModelItem = activityModelItem;
			// ItemType stays unset when GetActivityModelItem returns null, and DisplayName then
			// falls back to that unset value.
			if (GetActivityModelItem() != null)
			{
				ItemType = GetActivityModelItem().ItemType.FriendlyName(false, false);
			}
			AddNodeChildren();
		}

		public override string DisplayName
		{
			get
			{
				// A name assigned through the setter wins; otherwise the name is recomputed on
				// every read, falling back to ItemType when the item's display-name value is blank
				// or whitespace.
				if (_displayName != null)
					return _displayName;
				if (TreeNodeModelItem == null)
					return string.Empty;

				var displayName = GetDisplayNamePropertyValue();

				if (!string.IsNullOrWhiteSpace(displayName))
					return displayName;

				return ItemType;
			}
			set { _displayName = value; }
		}

		public override string GetNodeInfo()
		{
			// Builds "id displayName (ItemType)", e.g. id "12", name "Log" and type "LogMessage"
			// give "12 Log (LogMessage)"; without an id that leading part is left out.
			var nodeInfo = string.Empty;
			var identifier = GetIdPropertyValue();
			if (identifier != null)
			{
				nodeInfo += identifier + " ";
			}

			var displayName = DisplayName;
			if (displayName != null)
			{
				nodeInfo += displayName;
			}
			nodeInfo += " (" + ItemType + ")";
			return nodeInfo;
		}
	}

	sealed class PropertyNode : WorkflowTreeNode
	{
		public ModelProperty property;
		public PropertyNode(ModelProperty property)
		{
			// A property node has no model item of its own; any children come from the property's
			// value.
			this.TreeNodeModelItem = null;
			this.property = property;

			// Only set, non-null values whose type converter is expandable get child nodes.
			if (property.IsSet && property.Value != null)
			{
				if (IsExpandableObject(property))
				{
					AddModelItemProperties(property.Value);
				}
			}
			this.DisplayName = GetPropertyName(property);
		}

		public override string GetNodeInfo()
		{
			var value = GetPropertyValue();
			// No value and no child info gives empty text, which SaveToExcelFile uses to skip the
			// node.
			if (string.IsNullOrEmpty(value) && !HasChildrenInfoToSave())
			{
				return string.Empty;
			}

			var result = DisplayName;
			// Expandable objects show only their name, since their contents appear as child nodes.
			if (value != null && !IsExpandableObject(property))
			{
				result += " = " + value;
			}
			
			return result;
		}

		public override void SaveToExcelFile(ExcelWorksheet sheet, int column = 1)
		{
			if (string.IsNullOrEmpty(GetNodeInfo()))
			{
				return;
			}

			base.SaveToExcelFile(sheet, column);
		}

		private bool HasChildrenInfoToSave()
		{
			// True when any special property exists or any child property has non-empty info,
			// which recurses through the children's own GetNodeInfo.
			if (SpecialProperties != null && SpecialProperties.Count > 0)
			{
				return true;
			}

			if (Properties != null)
			{
				foreach (var p in Properties)
				{
					if (!string.IsNullOrEmpty(p.GetNodeInfo()))
					{
						return true;
					}
				}
			}

			return false;
		}

		private static bool IsExpandableObject(ModelProperty property)
		{
			try
			{
				// Only the first TypeConverterAttribute is checked; a converter name Type.GetType
				// cannot resolve, or any exception, yields false.
				var typeConverter = property.Attributes.OfType<TypeConverterAttribute>().FirstOrDefault();
				if (typeConverter == null)
					return false;

				var converterType = Type.GetType(typeConverter.ConverterTypeName);
				if (converterType != null)
				{
					// The first test holds for ExpandableObjectConverter itself and its base
					// types, the second for types derived from it.
					return converterType.IsAssignableFrom(typeof(ExpandableObjectConverter)) || converterType.IsSubclassOf(typeof(ExpandableObjectConverter));
				}
			}
			catch { }

			return false;
		}

		private string GetPropertyValue()
		{
			if (property == null || !property.IsSet)
				return string.Empty;

			// When the parent's current value can report an out-of-sync value for this property,
			// that value is used instead of the model's.
			var dirty = property.Parent?.GetCurrentValue() as IModelItemOutOfSyncPropertyValueProvider;
			var outOfSyncPropertyValue = dirty?.GetOutOfSyncPropertyValue(property.Name);
			if (outOfSyncPropertyValue != null)
				return outOfSyncPropertyValue.Value?.ToString() ?? string.Empty;

			// An empty collection or dictionary counts as having no value.
			var isEmpty =
				property.Collection != null && property.Collection.Count == 0
				|| property.Dictionary != null && property.Dictionary.Count == 0;

			if (isEmpty)
				return string.Empty;

			try
			{
				// Properties whose type directly derives from ActivityWithResult are read as
				// expressions: ExpressionText when present, otherwise the item's ToString.
				if (property.PropertyType.BaseType != null && property.PropertyType.BaseType.Equals(typeof(ActivityWithResult)))
				{		//vb expression
					ModelItem thisExpressionConvertModelItem = property.Value;
					if (thisExpressionConvertModelItem == null)
						return string.Empty;

					if (thisExpressionConvertModelItem != null && thisExpressionConvertModelItem.Properties["ExpressionText"] != null)
					{
						return thisExpressionConvertModelItem.Properties["ExpressionText"].ComputedValue as string;
					}
					else
					{
						return thisExpressionConvertModelItem.ToString();
					}
				}
				else
				{
					// Plain values use the model value's ToString, arguments go through
					// GetArgumentValue, and any exception gives an empty string.
					var argumentValue = property.ComputedValue as Argument;
					if (argumentValue == null)
						return property.Value.ToString();

					return GetArgumentValue(argumentValue);
				}
			}
			catch
			{
				return string.Empty;
			}
		}
	}

	sealed class SpecialPropertyNode : WorkflowTreeNode
	{
		private object _value;

		public SpecialPropertyNode(string name, object value)
		{
			DisplayName = name;
			// Only a ModelItem is described through the model; any other value is probed by
			// reflection for a DisplayName property.
			TreeNodeModelItem = value as ModelItem;
			_value = value;
		}

		public override string GetNodeInfo()
		{
			// E.g. name "Default" with a ModelItem named "Log" and no id gives "Default = Log".
			string result = DisplayName + " = ";
			if (TreeNodeModelItem != null)
			{
				var identifier = GetIdPropertyValue();
				if (identifier != null)
				{
					result += identifier + " ";
				}

				var displayName = GetDisplayNamePropertyValue();
				if (displayName != null)
				{
					result += displayName;
				}
			}
			else if (_value != null)
			{
				try
				{
					var property = _value.GetType().GetProperty("DisplayName");
					if (property != null)
					{
						var displayName = property.GetValue(_value, null);
						if (displayName != null)
							result += displayName;
					}
				}
				catch
				{ }
			}

			return result;
		}
	}
}

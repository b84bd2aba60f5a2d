/*
 * Builds tree nodes for keyed and collection-valued workflow properties. A collection gets one
 * child per activity, flow node, catch, pick branch, state, transition, variable or argument
 * entry; a dictionary gets one child per entry with a non-null value, labelled by the key's text.
 * Activity entries are wrapped in a new ModelItem under a "Case key" label, argument entries
 * become KeyArgumentPairNode, and flow nodes become SpecialPropertyNode. Each constructor sets its
 * fields before calling AddNodeChildren, which reads them. An exception while building one child
 * is traced without stopping the loop.
 */
using System;
using System.Activities;
using System.Activities.Presentation.Model;
using System.Activities.Statements;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using OfficeOpenXml;
using UiPath.Workflow.Designer.Extensions;
using UiPath.Workflow.Utilities;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using ExpressionType = System.Linq.Expressions.ExpressionType;

namespace UiPath.Workflow.Documentation
{
	sealed class KeyArgumentPairNode : WorkflowTreeNode
	{
		private Argument _value;

		public KeyArgumentPairNode(string key, Argument value)
		{
			DisplayName = key;
			_value = value;
			 // Runs after _value is set, because AddNodeChildren reads it.
			 AddNodeChildren();
		}

		public override void AddNodeChildren()
		{
			// A null argument leaves no children, so GetNodeInfo gives "{ key; }".
			if (_value == null)
			{
				return;
			}
			try
			{
				var argumentNode = new ArgumentNode(_value);
				Children.Add(argumentNode);
			}
			catch (Exception ex)
			{
				Trace.TraceWarning(ex.ToString());
			}
		}

		public override string GetNodeInfo()
		{
			// E.g. key "in_Path" with child info "X" gives "{ in_Path; X }".
			var info = "{ " + DisplayName + "; ";

			var valueChild = Children.FirstOrDefault() as ArgumentNode;
			if (valueChild != null)
			{
				info += valueChild.GetNodeInfo() + " ";
			}
			info += "}";
			return info;
		}

		public override void SaveToExcelFile(ExcelWorksheet sheet, int column)
		{
			// Writes only this node's combined text into the sheet; this override does not write
			// the child ArgumentNode separately.
			ExcelDocumentHelper.SetValue(sheet, column, GetNodeInfo());
		}
	}

	sealed class KeyModelItemPairNode : WorkflowTreeNode
	{
		private ModelItem _value;

		public KeyModelItemPairNode(string key, ModelItem value)
		{
			// Set before AddNodeChildren, which reads it.
			_value = value;
			DisplayName = key;
			AddNodeChildren();
		}

		public override void AddNodeChildren()
		{
			try
			{
				// A ModelItem whose current value is null gets no child node.
				if (_value != null && _value.GetCurrentValue() != null)
				{
					var modelItemNode = new ModelItemNode(_value);
					Children.Add(modelItemNode);
				}
			}
			catch (Exception ex)
			{
				Trace.TraceWarning(ex.ToString());
			}
		}
	}

	sealed class ModelItemCollectionNode : WorkflowTreeNode
	{
		public ModelItemCollectionNode(string displayName, ModelItemCollection collection)
		{
			TreeNodeModelItem = collection;
			DisplayName = displayName;
			AddNodeChildren();
		}

		public override void AddNodeChildren()
		{
			// The cast holds because the constructor stores the collection in TreeNodeModelItem.
			foreach (var childModelItem in TreeNodeModelItem as ModelItemCollection)
			{
				try
				{
					// A null entry ends the whole loop, so later entries get no nodes.
					if (childModelItem == null)
					{
						return;
					}
					// Items matching none of these kinds are skipped without a node.
					if (childModelItem.IsActivity() || childModelItem.IsFlowNode() || childModelItem.IsCatch() || childModelItem.IsPickBranch() || childModelItem.IsState() || childModelItem.IsTransition())
					{
						var modelItemNode = new ModelItemNode(childModelItem);
						Children.Add(modelItemNode);
					}
					else if (childModelItem.IsVariable())
					{
						var variableNode = new VariableNode(childModelItem);
						Children.Add(variableNode);
					}
					else if (childModelItem.IsArgument())
					{
						// An argument entry is added only when its current value is an Argument.
						if (childModelItem.GetCurrentValue() is Argument argument)
						{
							var argumentNode = new ArgumentNode(argument);
							Children.Add(argumentNode);
						}
					}
				}
				catch (Exception ex)
				{
					Trace.Write(ex.ToString());
				}
			}
		}
	}

	sealed class ModelItemDictionaryNode : WorkflowTreeNode
	{
		public ModelItemDictionaryNode(string displayName, ModelItemDictionary dictionary)
		{
			TreeNodeModelItem = dictionary;
			DisplayName = displayName;
			AddNodeChildren();
		}

		public override void AddNodeChildren()
		{
			// Iterated dynamically so entries of any key and value types expose Key and Value.
			dynamic value = ((TreeNodeModelItem as ModelItemDictionary).GetCurrentValue());

			foreach (var childModelItem in value)
			{
				try
				{
					dynamic item = childModelItem.Value;
					// Null values are skipped; a null key gives an empty key string, e.g. the
					// label "Case ".
					if (item == null)
					{
						continue;
					}
					var keyString = string.Empty;
					if (childModelItem.Key != null)
					{
						 keyString = childModelItem.Key.ToString();
					}

					if (item is Activity)
					{
						// The raw Activity has no ModelItem, so one is created in the dictionary's
						// editing context.
						var standbyModelItem = ModelFactory.CreateItem(TreeNodeModelItem.GetEditingContext(), item);
						var modelItemNode = new KeyModelItemPairNode("Case " + keyString, standbyModelItem);
						Children.Add(modelItemNode);
					}
					else if (item is Argument)
					{
						var argumentNode = new KeyArgumentPairNode(keyString, item);
						Children.Add(argumentNode);
					}
					else if (item is FlowNode)
					{
						// E.g. key 2 becomes "Case 2". A FlowStep is shown through its Action
						// activity, and one without an Action gets no node; other flow nodes are
						// passed as raw objects.
						keyString = "Case " + keyString; // flowSwitch node
						var flowStep = item as FlowStep;
						if (flowStep != null)
						{
							var activity = flowStep.Action;
							if (activity != null)
							{
								ModelItem standbyModelItem = ModelFactory.CreateItem(TreeNodeModelItem.GetEditingContext(), activity);
								var propertyNode = new SpecialPropertyNode(keyString, standbyModelItem);
								Children.Add(propertyNode);
							}
						}
						else
						{
							var propertyNode = new SpecialPropertyNode(keyString, item);
							Children.Add(propertyNode);
						}
					}
				}
				catch (Exception ex)
				{
					Trace.Write(ex.ToString());
				}
			}
		}
	}
}

/*
 * Prepares a new workflow variable in a dialog. The constructor takes the editing context from the
 * selected item, makes a default name from the index and, when a type is given, wraps a typed In
 * argument holding a default value as a ModelItem so the dialog can edit it. GetVariable then
 * reads the edited name and the argument's current expression and passes them to
 * ArgumentSetter.CreateVariable.
 */
using System;
using System.Activities;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Windows;
using Microsoft.VisualBasic.Activities;

namespace UiPath.Workflow
{
    public partial class CreateVariableWindow : WorkflowElementDialog
    {
        public string VariableName { get; set; }

        public Type VariableType { get; set; }

        public bool IsGlobalVariable { get; set; }

        public bool CanSetDefault { get; set; }

        public ModelItem ArgumentModelItem { get; set; }

        public CreateVariableWindow(Type variableType, ModelItem selectedItem, int variableIndex, bool isGlobalVar, string title)
        {
            ModelItem = selectedItem;
            // ModelFactory.CreateItem below uses this same editing context, so the argument's
            // ModelItem belongs to the selected item's designer.
            Context = selectedItem.GetEditingContext();

            IsGlobalVariable = isGlobalVar;
            VariableType = variableType;
            // For example, index 3 gives the prefilled name "variable3".
            VariableName = string.Format("variable{0}", variableIndex);

            if (variableType != null)
            {
                // With a null type, CanSetDefault keeps its default and ArgumentModelItem stays
                // null, so GetVariable passes a null expression.
                CanSetDefault = true;

                InArgument variableArgument;
                if (variableType.Equals(typeof(int)))
                {
                    variableArgument = new InArgument<int>(0);
                }
                else if (variableType.Equals(typeof(string)))
                {
                    variableArgument = new InArgument<string>("");
                }
                else if (variableType.Equals(typeof(bool)))
                {
                    variableArgument = new InArgument<bool>(false);
                }
                else if (variableType.Equals(typeof(DateTime)))
                {
                    // The default is a Visual Basic expression with the current year, month and
                    // day written in as literals, so it is fixed when the dialog is built.
                    variableArgument = new InArgument<DateTime>() { Expression = new VisualBasicValue<DateTime>($"new DateTime({DateTime.Now.Year}, {DateTime.Now.Month}, {DateTime.Now.Day})") };
                }
                else if (variableType.Equals(typeof(System.Data.DataTable)))
                {
                    variableArgument = new InArgument<System.Data.DataTable>() { Expression = new VisualBasicValue<System.Data.DataTable>("new DataTable") };
                }
                else
                {
                    // Any other type gets an empty In argument. The cast holds because the
                    // direction requested is In.
                    variableArgument = (InArgument)Argument.Create(variableType, ArgumentDirection.In);
                }

                ArgumentModelItem = ModelFactory.CreateItem(selectedItem.GetEditingContext(), variableArgument);
            }

            InitializeComponent();

            Title = $"Create {title} Variable";
        }

        private void WorkflowElementDialog_Loaded(object sender, RoutedEventArgs e)
        {
            VariableNameTextBox.Focus();
            // Puts the caret after the prefilled name so typing appends to it rather than
            // replacing it.
            VariableNameTextBox.SelectionStart = VariableNameTextBox.Text.Length;
        }

        public Variable GetVariable()
        {
            // A blank or whitespace-only name gives null instead of a variable.
            if (string.IsNullOrWhiteSpace(VariableName))
            {
                return null;
            }

            ActivityWithResult expression = null;

            if (ArgumentModelItem != null && ArgumentModelItem.GetCurrentValue() != null)
            {
                expression = (ArgumentModelItem.GetCurrentValue() as InArgument).Expression;
            }

            // The name is trimmed. The expression is null when no type was given or when the
            // edited argument has no current value.
            return ArgumentSetter.CreateVariable(VariableName.Trim(), VariableType, expression);
        }
    }
}

using Microsoft.VisualBasic.Activities;
using System;
using System.Activities;
using System.Activities.Presentation.Model;
using System.Activities.Validation;
using System.Collections.Generic;
using UiPath.Workflow.Utilities;

namespace UiPath.Workflow
{
    /// <summary>
    /// Template for existing workflow containing instructions for generating a new workflow in open flavor
    /// </summary>
    internal class ExistingWorkflowTemplate : ImplementationWorkflowTemplate
    {
        internal List<ModelItem> Variables { get; set; }

        internal ExistingWorkflowTemplate(Activity implementation, string title = "New Diagram", string description = "Create a new diagram") : base(implementation, title, description)
        {
        }

        protected override ActivityBuilder GetActivityBuilder()
        {
            var builder = base.GetActivityBuilder();
            CreateArgumentsFromVariables(builder);
            return builder;
        }

        /// <summary>
        /// Adds arguments to the builder for the variables whose references fail validation because
        /// they may be inaccessible due to their protection level.
        /// The direction of each argument is guessed from the kind of expression that references the variable.
        /// </summary>
        private void CreateArgumentsFromVariables(ActivityBuilder activityBuilder)
        {
            // Validation errors mark expressions that refer to variables left outside the
            // extracted activity; with no errors nothing is added.
            ValidationResults validationResults = ActivityValidationServices.Validate(activityBuilder.Implementation);
            if (validationResults.Errors.Count == 0) return;

            // The same settings object is changed below and written back at the end, so every
            // import added in the loop ends up on the builder.
            VisualBasicSettings settings = VisualBasic.GetSettings(activityBuilder);
            // If there are validation errors. potentially related to the CA0023 error

            foreach (var validationError in validationResults.Errors)
            {
                // and if it is the CA0023 error
                if (!validationError.IsWarning && validationError.Message.Contains("It may be inaccessible due to its protection level"))
                {
                    try
                    {
                        // guess if the variable is an argument or it is set to a default value
                        ArgumentDirection direction = ArgumentDirection.InOut;
                        // A value expression only reads the variable, so it becomes In; a
                        // reference expression writes it, so it becomes Out. Other sources are
                        // skipped.
                        if (validationError.Source.GetType().IsSubclassOfRawGeneric(typeof(VisualBasicValue<>))) direction = ArgumentDirection.In;
                        else if (validationError.Source.GetType().IsSubclassOfRawGeneric(typeof(VisualBasicReference<>))) direction = ArgumentDirection.Out;
                        if (direction == ArgumentDirection.InOut) continue;

                        // identify the variable causing the CA0023 error by comparing the offending expression in the validation error with the variables in the workflow
                        var expression = validationError.Source.GetType().GetProperty("ExpressionText").GetValue(validationError.Source) as string;
                        // Matching uses StringContainsComparer, so every variable that this
                        // comparer reports for the expression gets an argument.
                        var comparer = new StringContainsComparer();

                        foreach (var variable in Variables)
                        {
                            string variableName = variable.Properties["Name"].ComputedValue as string;
                            if (comparer.Equals(expression, variableName))
                            {
                                var type = variable.Properties["Type"].ComputedValue as Type;
                                var argument = Argument.Create(type, direction);

                                // protect against adding 2 Arguments with the same name - this can happen if we have both an in and out argument as error 
                                if (activityBuilder.Properties.Contains(variableName))
                                {
                                    // If an argument of the same name exists with the other
                                    // direction, the variable is both read and written, so the
                                    // argument is replaced by InOut.
                                    if (activityBuilder.Properties[variableName].Type == argument.GetType()) continue;
                                    argument = Argument.Create(type, ArgumentDirection.InOut);
                                    activityBuilder.Properties.Remove(variableName);
                                }

                                // just in case we cannot handle global variables we swallow the exception caused by replacing
                                activityBuilder.Properties.Add(new DynamicActivityProperty { Name = variableName, Type = argument.GetType() });
                                // Imports the namespace of the variable type so VB expressions can
                                // resolve it without qualification.
                                settings.ImportReferences.Add(new VisualBasicImportReference { Assembly = type.Assembly.FullName, Import = type.Namespace });
                            }
                        }
                    }
                    catch { }
                }
            }
            VisualBasic.SetSettings(activityBuilder, settings);
        }
    }
}

using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Statements;
using System.Linq;
using Microsoft.VisualBasic.Activities;
using UiPath.Core.Activities;

namespace UiPath.Workflow
{
    /// <summary>Builds the activities the designer inserts: new ones by type, workflow invocations, comments.</summary>
    public static class ActivityHelper
    {
        /// <summary>An activity of the type: a factory's product, a generic activity over Object.</summary>
        public static Activity CreateActivityOfType(Type type)
        {
            if (typeof(IActivityTemplateFactory).IsAssignableFrom(type))
                return ((IActivityTemplateFactory)Activator.CreateInstance(type)).Create(null);
            if (type.IsGenericTypeDefinition)
                type = type.MakeGenericType(type.GetGenericArguments().Select(_ => typeof(object)).ToArray());
            return (Activity)Activator.CreateInstance(type);
        }

        public static Activity GetInvokeActivity(string workflowFileName) =>
            new InvokeWorkflowFile
            {
                DisplayName = "Invoke " + System.IO.Path.GetFileNameWithoutExtension(workflowFileName),
                WorkflowFileName = new InArgument<string>(workflowFileName)
            };

        /// <summary>The file an Invoke Workflow File activity names (a literal), or null.</summary>
        public static string GetInvokedWorkflow(ModelItem item) =>
            (item?.GetCurrentValue() as InvokeWorkflowFile)?.WorkflowFileName?.Expression is Literal<string> literal ? literal.Value
            : ((item?.GetCurrentValue() as InvokeWorkflowFile)?.WorkflowFileName?.Expression as VisualBasicValue<string>)?.ExpressionText?.Trim('"');

        /// <summary>The activity wrapped in a Comment Out, so it no longer runs.</summary>
        public static Activity GetCommentActivity(Activity activity) =>
            new CommentOut { DisplayName = "Comment Out", Body = new Sequence { DisplayName = "Ignored Activities", Activities = { activity } } };

        /// <summary>Puts a commented-out activity's content back in its place.</summary>
        public static void EnableActivity(ModelItem item)
        {
            if (!(item?.GetCurrentValue() is CommentOut comment))
                return;
            var body = comment.Body is Sequence sequence && sequence.Activities.Count == 1 ? sequence.Activities[0] : comment.Body;
            if (body != null)
                MorphHelper.MorphObject(item, ModelFactory.CreateItem(item.GetEditingContext(), body));
        }

        /// <summary>Replaces the item by a sequence holding it; returns the sequence's item.</summary>
        public static ModelItem SurroundItemWithSequence(ModelItem item, EditingContext context)
        {
            var sequence = new Sequence();
            sequence.Activities.Add((Activity)item.GetCurrentValue());
            var sequenceItem = ModelFactory.CreateItem(context, sequence);
            MorphHelper.MorphObject(item, sequenceItem);
            return sequenceItem;
        }

        public static bool IsComment(this Activity activity) => activity is CommentOut;
    }

    public static class ArgumentSetter
    {
        /// <summary>A variable of the type (Object when none), with the expression as its default when given.</summary>
        public static Variable CreateVariable(string name, Type type, ActivityWithResult defaultValue = null)
        {
            var variable = Variable.Create(name, type ?? typeof(object), VariableModifiers.None);
            if (defaultValue != null)
                variable.Default = defaultValue;
            return variable;
        }
    }

    /// <summary>Sets one property of an activity's model item, as one undoable change.</summary>
    public class PropertyValueChange
    {
        public string PropertyName { get; set; }
        public object NewValue { get; set; }
        public ModelItem ActivityToChange { get; set; }

        public void Apply() => ActivityToChange.Properties[PropertyName].SetValue(NewValue);
    }

    /// <summary>An activity whose designer holds values not yet written to the model.</summary>
    public interface IModelItemOutOfSyncPropertyValueProvider
    {
        ModelProperty GetOutOfSyncPropertyValue(string propertyName);
    }
}

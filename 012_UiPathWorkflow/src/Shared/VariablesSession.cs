using System;
using System.Activities;
using System.Activities.Presentation.Model;
using System.Collections.Generic;
using System.Linq;

namespace UiPath.Shared.Activities
{
    /// <summary>
    /// What an expression editor knows of its place in the workflow: the variables in scope by
    /// name and value type, the selected activity and the type the expression must have.
    /// </summary>
    public class VariablesSession
    {
        public VariablesSession(IEnumerable<ModelItem> variables, ModelItem primarySelection, Type expressionType)
        {
            PrimarySelection = primarySelection;
            ExpressionType = expressionType ?? typeof(void);
            Variables = (variables ?? Enumerable.Empty<ModelItem>())
                .Select(v => new KeyValuePair<string, Type>(v.Properties["Name"]?.ComputedValue as string, ValueType(v.ItemType)))
                .Where(v => !string.IsNullOrEmpty(v.Key))
                .ToList();
        }

        public ModelItem PrimarySelection { get; }

        public Type ExpressionType { get; }

        public IList<KeyValuePair<string, Type>> Variables { get; }

        // Variable<T> and the argument types carry their value type as the generic argument.
        private static Type ValueType(Type itemType) =>
            itemType != null && itemType.IsGenericType && (typeof(Variable).IsAssignableFrom(itemType) || typeof(Argument).IsAssignableFrom(itemType))
                ? itemType.GetGenericArguments()[0]
                : typeof(object);
    }
}

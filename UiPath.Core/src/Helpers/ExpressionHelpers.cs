using System;
using System.Linq.Expressions;

namespace UiPath.Core.Helpers
{
    public static class ExpressionHelpers
    {
        /// <summary>
        /// The name of the property the expression reads, e.g. "Name" for dto => dto.Name.
        /// </summary>
        public static string GetPropertyName<T, TProperty>(Expression<Func<T, TProperty>> expression)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}

/*
 * Tells literal string arguments apart from any other expression, and reads the text of a literal.
 * A null argument or a null expression counts as no expression and gives null text.
 */
using System.Activities;
using System.Activities.Expressions;

namespace UiPath.SelectorEditor
{
    internal static class ArgumentHelper
    {
        public static bool ArgumentContainsExpression(InArgument<string> argument)
        {
            if (argument?.Expression == null)
                return false;

            return !(argument.Expression is Literal<string>);
        }

        public static string GetArgumentText(InArgument<string> argument)
        {
            try
            {
                return (argument?.Expression as Literal<string>)?.Value;
            }
            catch
            {
                return null;
            }
        }
    }
}

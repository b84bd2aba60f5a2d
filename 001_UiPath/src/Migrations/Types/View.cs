using System;
using System.Text.RegularExpressions;

namespace UiPath.Migrations.Types
{
    /// <summary>
    /// Holds a database view name in the [owner].[vwName] form, with the schema and the name
    /// without its prefix split out.
    /// </summary>
    public class View
    {
        /// <summary>
        /// Creates a view. Requires a view name that respects following format: [{owner}].[vw{viewName}].
        /// Example: [dbo].[vwMyView]
        /// </summary>
        public View(string name)
        {
            // The pattern is not anchored, so a name is accepted as long as it contains a matching
            // part; Name keeps the whole input string.
            Match match = s_viewRegex.Match(name);
            if (match.Success)
            {
                Name = name;
                Schema = match.Groups[1].Value;
                FriendlyName = match.Groups[2].Value;
            }
            else
            {
                throw new ViewConventionException("Please use the following view naming convetion: '[{owner}].[vw{viewName}]'");
            }
        }
        /// <summary>
        /// View name. Format: [{owner}].[{viewName}]. Example: [dbo].[MyView]
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Name of the view without schema and 'vw' prefix. Example: MyView
        /// </summary>
        public string FriendlyName { get; private set; }

        /// <summary>
        /// Non-formated schema. Example: dbo
        /// </summary>
        public string Schema { get; private set; }

        /// <summary>
        /// Two views are equal when both are null or when their names match.
        /// </summary>
        public static bool operator ==(View left, View right) => ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && !ReferenceEquals(right, null) && left.Name == right.Name);
        public static bool operator !=(View left, View right) => !(left == right);
        public override bool Equals(object obj)
        {
            // Equality compares names, matching operator ==.
            return obj is View && this.Name == (obj as View).Name;
        }
        public override int GetHashCode() => Name.GetHashCode();
        public override string ToString() => Name;

        /// <summary>
        /// The dot between the brackets matches any character, and the view part allows only
        /// letters, underscores and hyphens, with no digits.
        /// </summary>
        private static readonly Regex s_viewRegex = new Regex(@"\[([a-zA-Z]+)\].\[vw([A-Za-z_-]+)\]", RegexOptions.Compiled);
    }

    public class ViewConventionException : Exception
    {
        public ViewConventionException() : base()
        {
        }

        public ViewConventionException(string message) : base(message)
        {
        }
    }
}

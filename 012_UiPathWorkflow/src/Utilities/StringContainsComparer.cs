using System;

namespace UiPath.Workflow.Utilities
{
    /// <summary>
    /// Treats y as equal to x when x contains y and what surrounds the match is not a letter or
    /// digit on at least one side.
    /// </summary>
    internal class StringContainsComparer : StringComparer
    {
        public override int Compare(string x, string y)
        {
            return x.CompareTo(y);
        }

        public override bool Equals(string x, string y)
        {
            if (x.Equals(y))
            {
                return true;
            }

            if (!x.Contains(y))
            {
                return false;
            }

            var index = x.IndexOf(y);
            // An exact match returned earlier, so at least one character sits beside the match; only the
            // characters directly before and after the match are checked.
            return (index > 0 && !char.IsLetterOrDigit(x, index - 1)) || (index + y.Length < x.Length && !char.IsLetterOrDigit(x, index + y.Length));
        }

        public override int GetHashCode(string obj)
        {
            return 0;
        }
    }
}

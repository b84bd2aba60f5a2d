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

            var remainder = x.Remove(x.IndexOf(y), y.Length);
            // An exact match returned earlier, so the remainder is non-empty here; only the first
            // and last characters are checked.
            return !char.IsLetterOrDigit(remainder, 0) || !char.IsLetterOrDigit(remainder, remainder.Length - 1);
        }

        public override int GetHashCode(string obj)
        {
            return obj.GetHashCode();
        }
    }
}

/*
 * Decides whether one candidate string matches a search text under a combination of SearchOptions
 * flags: regular expression, whole-string equality or substring containment, with case folding
 * unless MatchCase is set.
 */
using System.Text.RegularExpressions;

namespace UiPath.Workflow.Search
{
   public static class SearchHelper
    {
        public static bool Match(string potentialResult, string searchText, SearchOptions option)
        {
            // Null on either side counts as no match.
            if (potentialResult == null || searchText == null)
                return false;

            // Without MatchCase both sides are lowercased; a regex pattern is kept as is and matched ignoring case.
            if ((option & SearchOptions.MatchCase) == SearchOptions.None)
            {
                if ((option & SearchOptions.UseRegularExpression) == SearchOptions.None)
                    searchText = searchText.ToLower();
                potentialResult = potentialResult.ToLower();
            }

            if ((option & SearchOptions.UseRegularExpression) > 0)
            {
                var regex = new Regex(searchText, (option & SearchOptions.MatchCase) == SearchOptions.None ? RegexOptions.IgnoreCase : RegexOptions.None);

                return regex.IsMatch(potentialResult);
            }
           
            // The whole candidate must equal the text, so "save" matches "Save" without MatchCase
            // but not "Save file".
            if ((option & SearchOptions.MatchWholeWord) > 0)
                return potentialResult.Equals(searchText);

            return potentialResult.Contains(searchText);
        }
    }
}

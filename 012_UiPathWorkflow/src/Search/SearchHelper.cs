using System.Text.RegularExpressions;

namespace UiPath.Workflow.Search
{
   public static class SearchHelper
    {
        public static bool Match(string potentialResult, string searchText, SearchOptions option)
        {
            // A null text or search string never matches.
            if (potentialResult == null || searchText == null)
                return false;

            // Without MatchCase both sides are lowercased, which also applies to a regex pattern.
            if ((option & SearchOptions.MatchCase) == SearchOptions.None)
            {
                searchText = searchText.ToLower();
                potentialResult = potentialResult.ToLower();
            }

            if ((option & SearchOptions.UseRegularExpression) > 0)
            {
                // An invalid pattern throws ArgumentException to the caller.
                var regex = new Regex(searchText);

                return regex.IsMatch(potentialResult);
            }
           
            // MatchWholeWords compares the entire string, so "Log" does not match "Log Message".
            if ((option & SearchOptions.MatchWholeWord) > 0)
                return potentialResult.Equals(searchText);

            return potentialResult.Contains(searchText);
        }
    }
}

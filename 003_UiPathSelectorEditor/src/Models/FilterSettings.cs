/*
 * Immutable bundle of a filter value, what to filter by, and the FindScope for a search, all set
 * once in the constructor.
 */
using UiPath.Core;

namespace UiPath.SelectorEditor.Models
{
    /// <summary>
    ///     Contains the filter configuration
    /// </summary>
    public class FilterSettings
    {
        public FilterSettings(string filterValue, string filterBy, FindScope findScope)
        {
            FilterValue = filterValue;
            FilterBy = filterBy;
            FindScope = findScope;
        }

        public string FilterValue { get; }

        public string FilterBy { get; }

        public FindScope FindScope { get; }
    }
}

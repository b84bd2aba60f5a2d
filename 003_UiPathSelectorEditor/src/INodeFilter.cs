/*
 * Contract that lists the attribute names available for filtering and turns an attribute and its
 * value into query strings.
 */
using UiPath.Core;

using System.Collections.Generic;

namespace UiPath.SelectorEditor
{
    public interface INodeFilter
    {
        List<string> AvailableFilterAttributes { get; }

        IEnumerable<string> GetFilterQueries(string attribute, string attributeValue);

        IEnumerable<string> GetWildcardFilterQuery(string attribute, string attributeValue);
    }
}

/*
 * A single search hit, holding a name and a description.
 */
using System.Windows.Controls;

namespace UiPath.Workflow.Search
{
    public interface ISearchResult
    {
        string Name { get; }

        string Description { get; }
    }
}

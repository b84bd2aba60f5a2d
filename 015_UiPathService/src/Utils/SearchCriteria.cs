/*
 * Sets search depth: direct children only (0) or all descendants (1).
 */
namespace UiPath.Service.Utils
{
    internal enum SearchCriteria
    {
        ChildOnly = 0,
        AllDescendants = 1
    }
}

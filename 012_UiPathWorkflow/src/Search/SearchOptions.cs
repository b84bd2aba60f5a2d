/*
 * Bit flags that combine with |. For example, MatchCase | UseRegularExpression is 5, and None
 * means no flags are set.
 */
namespace UiPath.Workflow.Search
{
    using System;

    [Flags]
    public enum SearchOptions
    {
        None = 0,

        MatchCase = 1,

        MatchWholeWord = 2,

        UseRegularExpression = 4
    }
}

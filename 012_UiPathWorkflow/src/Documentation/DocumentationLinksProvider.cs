/*
 * Maps an activity type to a help link. A help keyword on the type wins. Otherwise the type name
 * is turned into title-cased words and looked up in a fixed table of known activities; failing
 * that, it is turned into a slug appended to the general activities page from the resources. Any
 * exception ends at that general page, so a string is always returned.
 */
using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Services;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Humanizer;
using UiPath.Workflow.Properties;
using UiPath.Core;

namespace UiPath.Workflow.Documentation
{
    public static class DocumentationLinksProvider
    {
        // Link to docs
        private static Dictionary<string, string> s_microsoftActivitiesLink = new Dictionary<string, string>
        {
            { "Add To Collection", "http://msdn.microsoft.com/en-us/library/dd648043%28v=vs.110%29.aspx" },
            { "Add To Dictionary", "http://wf.codeplex.com/wikipage?title=AddToDictionary&referringTitle=Microsoft.Activities%20Overview" },
            { "Clear Collection", "http://msdn.microsoft.com/en-us/library/dd647811%28v=vs.110%29.aspx" },
            { "Clear Dictionary", "http://wf.codeplex.com/wikipage?title=ClearDictionary&referringTitle=Microsoft.Activities%20Overview" },
            { "Exists In Collection", "http://msdn.microsoft.com/en-us/library/dd647747%28v=vs.110%29.aspx" },
            { "Get From Dictionary", "http://wf.codeplex.com/wikipage?title=GetFromDictionary&referringTitle=Microsoft.Activities%20Overview" },
            { "Key Exists In Dictionary", "http://wf.codeplex.com/wikipage?title=KeyExistsInDictionary&referringTitle=Microsoft.Activities%20Overview" },
            { "Remove From Collection", "http://msdn.microsoft.com/en-us/library/dd647801%28v=vs.110%29.aspx" },
            { "Remove From Dictionary", "http://wf.codeplex.com/wikipage?title=RemoveFromDictionary&referringTitle=Microsoft.Activities%20Overview" },
            { "Value Exists In Dictionary", "http://wf.codeplex.com/wikipage?title=ValueExistsInDictionary&referringTitle=Microsoft.Activities%20Overview" },
            { "Delay", "http://msdn.microsoft.com/en-us/library/system.activities.statements.delay%28v=vs.110%29.aspx" },
            { "Delay Until Date Time", "http://wf.codeplex.com/wikipage?title=DelayUntilDateTime&referringTitle=Microsoft.Activities%20Overview" },
            { "Delay Until Time", "http://wf.codeplex.com/wikipage?title=DelayUntilTime&referringTitle=Microsoft.Activities%20Overview" },
            { "Invoke Activity", "http://wf.codeplex.com/wikipage?title=InvokeWorkflow&referringTitle=Microsoft.Activities%20Overview" },
            { "Invoke Method", "http://msdn.microsoft.com/en-us/library/system.activities.statements.invokemethod%28v=vs.110%29.aspx" },
            { "Load Activity", "http://wf.codeplex.com/wikipage?title=LoadActivity&referringTitle=Microsoft.Activities%20Overview" },
            { "Load Assembly", "http://wf.codeplex.com/wikipage?title=LoadAssembly&referringTitle=Microsoft.Activities%20Overview" },
            { "Parallel", "http://msdn.microsoft.com/en-us/library/system.activities.statements.parallel%28v=vs.110%29.aspx" },
            { "Parallel For Each", "http://msdn.microsoft.com/en-us/library/dd647810%28v=vs.110%29.aspx" },
            { "Pick", "http://msdn.microsoft.com/en-us/library/ee358746%28v=vs.110%29.aspx" },
            { "Pick Branch", "http://msdn.microsoft.com/en-us/library/system.activities.statements.pickbranch%28v=vs.110%29.aspx" },
            { "Rethrow", "http://msdn.microsoft.com/en-us/library/system.activities.statements.rethrow%28v=vs.110%29.aspx" },
            { "Terminate Workflow", "http://msdn.microsoft.com/en-us/library/system.activities.statements.terminateworkflow%28v=vs.110%29.aspx" },
            { "Throw", "http://msdn.microsoft.com/en-us/library/system.activities.statements.throw%28v=vs.110%29.aspx" },
        };

        /// <summary>
        /// Example: a type named "ParallelForEach`1" is cut at the backtick to "ParallelForEach",
        /// which Humanize with title casing turns into "Parallel For Each", a key in the table. A
        /// name missing from the table, such as "InvokeCode", gives "Invoke Code" and then the slug
        /// "invoke-code". The table keys must equal this humanized form exactly, word for word and
        /// in case, or the lookup misses.
        /// </summary>
        public static string GetLink(Type activityType)
        {
            try
            {
                var helpKeyword = activityType.HelpKeyword();
                // An empty or null keyword falls through to the name-based lookup.
                if (!String.IsNullOrEmpty(helpKeyword))
                {
                    return helpKeyword;
                }

                // try to retrieve from Uri map
                string activityName = activityType.Name.Split('`')[0].Humanize(LetterCasing.Title);

                // A blank humanized name skips both the table and the slug and ends at the general
                // page below.
                if (!string.IsNullOrWhiteSpace(activityName))
                {
                    if (s_microsoftActivitiesLink.ContainsKey(activityName))
                    {
                        return s_microsoftActivitiesLink[activityName];
                    }
                    // The codeplex page list is not up-to-date, so the best way is to go to generic page if none of the above found
                    string newActivityName = activityName.Replace(" ", "-").ToLowerInvariant();
                    // Spaces become hyphens and letters are lowercased, and the result is joined
                    // to the resource URL with a slash.
                    return $"{Resources.UrlWorkflowActivities}/{newActivityName}";
                }
            }
            catch (Exception exc)
            {
                // Errors from any step are traced and fall through to the general page.
                Trace.TraceError(exc.ToString());
            }

            // If everything else fails, go to generic page
            return Resources.UrlWorkflowActivities;
        }
    }
}

/*
 * Receives XAML load errors from the workflow designer and formats each one as its message plus
 * row and column. The list is passed to LoadErrorsEvent subscribers; with no subscriber the errors
 * are dropped.
 */
using System.Activities.Presentation;
using System.Collections.Generic;
using System.Linq;

namespace UiPath.Workflow
{
    internal class XamlLoadErrorService : IXamlLoadErrorService
    {
        internal delegate void LoadErrorsHandler(List<string> errors);

        internal event LoadErrorsHandler LoadErrorsEvent;

        public void ShowXamlLoadErrors(IList<XamlLoadErrorInfo> errors)
        {
            if (LoadErrorsEvent != null)
            {
                var output = new List<string>();
                output.AddRange(errors.Select(x => $"{x.Message} Row: {x.LineNumber}, Column: {x.LinePosition}"));
                LoadErrorsEvent(output);
            }
        }
    }
}

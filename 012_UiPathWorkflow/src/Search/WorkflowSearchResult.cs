/*
 * Represents one workflow designer match, identified by an integer that is passed to
 * ModelSearchService.NavigateTo when the result is focused.
 */
using System;
using System.Activities.Presentation.Services;
using System.Reflection;
using System.Windows;
using Caliburn.Micro;

namespace UiPath.Workflow.Search
{
    public class WorkflowSearchResult : ISearchResult
    {
        readonly int _result;
        readonly ModelSearchService _searchService;

        /// <summary>
        /// Name and description are optional and stay null when omitted.
        /// </summary>
        public WorkflowSearchResult(int result, ModelSearchService searchService, string name = null, string description = null)
        {
            _result = result;
            _searchService = searchService;
            
            Name = name;
            Description = description;   
        }
        
        public string Description { get; }
        public string Name { get; }

        public void Focus()
        {
            _searchService.NavigateTo(_result);
        }

        public void RemoveFocus()
        {
            try
            {
                // Calls the service's non-public instance method RemoveToolTipAdorner through
                // reflection; any exception, including a missing method, is swallowed so removing
                // focus does not fail.
                _searchService.GetType().InvokeMember("RemoveToolTipAdorner",
                     BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod,
                     Type.DefaultBinder, _searchService, null);
            }
            catch
            {
            }

        }
    }
}

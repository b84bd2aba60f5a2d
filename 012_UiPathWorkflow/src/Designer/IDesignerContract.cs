/*
 * Declares the add-in contract a host uses to drive a workflow designer. Because it derives from
 * IContract, it belongs to the System.AddIn pipeline. Initialize receives the host's callback
 * object, and three methods return the WPF elements for the design, outline and property-grid
 * panes. The remaining members load and save files, and they manage breakpoints, selection,
 * variables, activity insertion, search and validation.
 */
using System.Activities;
using System.Activities.Debugger;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.Services;
using System.Activities.Presentation.Validation;
using System.AddIn.Contract;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace UiPath.Workflow.Designer
{
    public interface IDesignerContract : IContract
    {
        void Initialize(IHostObjectContract hostObj);
        FrameworkElement GetDesignView();
        FrameworkElement GetOutlineView();
        FrameworkElement GetPropertyGrid();
        void Load(string file);
        void Save(string file);
        ModelItem GetRootActivity();
        void SaveActivity(string filePath);
        string Text { get; }
        T GetContextItem<T>() where T : ContextItem;
        void ToggleBreakpoint();
        void RemoveHighlight();
        Dictionary<string, SourceLocation> BuildSourceLocationMapping();
        /// <summary>
        /// The flag asks the designer to also highlight the location while it checks for a
        /// breakpoint.
        /// </summary>
        bool IsBreakpointSet(SourceLocation location, bool highlightLocation);
        void RemoveAllBreakpoints();
        void SaveAsImage();
        /// <summary>
        /// If only the activity and wizard name are given, the activity is appended and is not
        /// marked as start. InsertType.AtSelection picks the other placement.
        /// </summary>
        void InsertActivity(Activity activity, string wizardName, bool setAsStart = false, InsertType insertType = InsertType.Append);
        bool CanInsertActivity();
        object SelectedActivity();
        ModelItem SelectedItem();
        List<ModelItem> GetVariablesInScope();
        void AddVariable(Variable variable, ModelItem scope = null);
        void AddMenuItem(string headerText, ICommand command);
        void ExtractAsWorkflow(string workflowName);
        string GetInvokedWorkflow();
        int GetVariableIndex();
        string FocusActivity(string activityId);
        void Close();
        ModelSearchService GetSearchService();
        void SelectRoot();
        bool Validate();
        ValidationErrorInfo GetFirstValidationError();
    }
}

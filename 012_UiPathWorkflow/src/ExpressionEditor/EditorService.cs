/*
 * Implements the workflow designer's expression editor service. Every overload funnels into one
 * creation method, which opens a new editor on the text. The editor gets a VariablesSession built
 * from the variables in scope, the designer's primary selection and the expected expression type.
 * Created editors are kept in a list until CloseExpressionEditors closes all of them at once.
 * UpdateContext pushes newly imported namespaces into the shared VB syntax language.
 */
using System;
using System.Activities.Presentation;
using System.Activities.Presentation.Hosting;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.View;
using System.Collections.Generic;
using System.Windows;
using UiPath.Shared.Activities;

namespace UiPath.Workflow.ExpressionEditor
{
    /// <summary>
    /// The designer's expression editor service: each editor it creates is opened on the given
    /// text with the variables in scope, the selected activity and the imported namespaces.
    /// </summary>
    public class EditorService : IExpressionEditorService
    {
        private readonly EditingContext _context;
        /// <summary>
        /// Holds every editor handed out since the last CloseExpressionEditors call; no code here
        /// removes single entries.
        /// </summary>
        private readonly List<ExpressionEditorInstance> _editors = new List<ExpressionEditorInstance>();

        public EditorService(EditingContext context)
        {
            _context = context;
        }

        public IExpressionEditorInstance CreateExpressionEditor(AssemblyContextControlItem assemblies, ImportedNamespaceContextItem importedNamespaces, List<ModelItem> variables, string text) =>
            CreateExpressionEditor(assemblies, importedNamespaces, variables, text, null);

        public IExpressionEditorInstance CreateExpressionEditor(AssemblyContextControlItem assemblies, ImportedNamespaceContextItem importedNamespaces, List<ModelItem> variables, string text, Size initialSize) =>
            CreateExpressionEditor(assemblies, importedNamespaces, variables, text, null);

        public IExpressionEditorInstance CreateExpressionEditor(AssemblyContextControlItem assemblies, ImportedNamespaceContextItem importedNamespaces, List<ModelItem> variables, string text, Type expressionType, Size initialSize) =>
            CreateExpressionEditor(assemblies, importedNamespaces, variables, text, expressionType);

        public IExpressionEditorInstance CreateExpressionEditor(AssemblyContextControlItem assemblies, ImportedNamespaceContextItem importedNamespaces, List<ModelItem> variables, string text, Type expressionType)
        {
            var editor = new ExpressionEditorInstance();
            // The selection is read from the editing context at creation time; with no Selection
            // item, the primary selection passed on is null.
            var selection = _context.Items.GetValue<Selection>()?.PrimarySelection;
            // A null namespace item is replaced by an empty one, so OpenEditor always receives an
            // instance.
            editor.OpenEditor(text, new VariablesSession(variables, selection, expressionType), importedNamespaces ?? new ImportedNamespaceContextItem());
            _editors.Add(editor);
            return editor;
        }

        public void UpdateContext(AssemblyContextControlItem assemblies, ImportedNamespaceContextItem importedNamespaces)
        {
            if (importedNamespaces != null)
                VBExpressionEditorSyntaxLanguage.UpdateReferences(importedNamespaces.ImportedNamespaces);
        }

        public void CloseExpressionEditors()
        {
            // ToArray loops over a snapshot, so the list can change while an editor closes without
            // breaking the enumeration; Clear then drops every entry.
            foreach (var editor in _editors.ToArray())
                editor.Close();
            _editors.Clear();
        }
    }
}

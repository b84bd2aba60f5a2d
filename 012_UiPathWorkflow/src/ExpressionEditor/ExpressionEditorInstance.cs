/*
 * Hosts a lazily created SyntaxEditor as a VB workflow expression editor. It wires in the custom
 * completion provider, code snippets and three Ctrl shortcuts: J for snippets, K to create a
 * variable and Space for global IntelliSense. OpenEditor loads the text and sets a hidden header
 * and footer that wrap the expression in a shared method. That method declares the imports and
 * in-scope variables, so completion can resolve them. A popup turns a typed name into a new
 * variable on the selected activity, and editor focus changes are reported as aggregate focus
 * events. Unload detaches what initialization attached.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Languages.DotNet;
using ActiproSoftware.Text.Languages.DotNet.Reflection;
using ActiproSoftware.Text.Languages.VB.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using System;
using System.Activities;
using System.Activities.Presentation.Hosting;
using System.Activities.Presentation.View;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using UiPath.Workflow.ExpressionEditor.Completion;
using UiPath.Workflow.Designer.Extensions;
using UiPath.Shared.Activities;
using Key = System.Windows.Input.Key;
using Microsoft.Win32;
using UiPath.Core;
using System.Windows;

namespace UiPath.Workflow.ExpressionEditor
{
    public class ExpressionEditorInstance : IExpressionEditorInstance
    {
        private RelayCommand _createVariableCommand;
        private RelayCommand _showSnippetsCommand;
        private RelayCommand _showIntellisenseCommand;
        /// <summary>
        /// One provider instance serves every request from this editor. Its IsControlSpace flag is
        /// flipped before each request to choose the initial filter state.
        /// </summary>
        private CustomVBCompletionProvider _customVBCompletion = new CustomVBCompletionProvider();
        private ISyntaxLanguage _language = new VBExpressionEditorSyntaxLanguage();

        SyntaxEditor _editor;
        VariablesSession _variablesSession;
        InputNamePopup _createVarPopup;
        KeyBinding _showSnippetsCommandBinding;
        KeyBinding _createVariableCommandBinding;
        KeyBinding _showIntelliSenseCommandBinding;

        public RelayCommand CreateVariableCommand
        {
            get
            {
                // Created on first access. The can-execute check re-evaluates whether a variable
                // can be created at that moment.
                return _createVariableCommand ?? (_createVariableCommand =
                    new RelayCommand(param => this.CreateVariableCommand_Executed(), param => CanCreateVariable()));
            }
        }

        public RelayCommand ShowSnippetsCommand
        {
            get
            {
                return _showSnippetsCommand ?? (_showSnippetsCommand =
                    new RelayCommand(param => this.ShowSnippetsCommand_Executed(), param => true));
            }
        }

        public RelayCommand ShowIntellisenseCommand
        {
            get
            {
                return _showIntellisenseCommand ?? (_showIntellisenseCommand =
                    new RelayCommand(param => this.GlobalIntellisense(), param => CanGlobalIntellisense()));
            }
        }

        private SyntaxEditor Editor
        {
            get
            {
                // _editor is assigned before InitSyntaxEditor runs because that method reads
                // Editor repeatedly. Assigning it afterwards would recurse into a new editor each
                // time.
                if (_editor == null)
                {
                    _editor = new SyntaxEditor();
                    InitSyntaxEditor();
                }
                return _editor;
            }
        }

        /// <summary>
        /// The key bindings are built here, before the editor exists, because
        /// SetEditorStyleProperties adds them to the editor during its lazy initialization.
        /// </summary>
        internal ExpressionEditorInstance()
        {
            _showSnippetsCommandBinding = new KeyBinding(ShowSnippetsCommand, Key.J, ModifierKeys.Control);
            _createVariableCommandBinding = new KeyBinding(CreateVariableCommand, Key.K, ModifierKeys.Control);
            _showIntelliSenseCommandBinding = new KeyBinding(ShowIntellisenseCommand, Key.Space, ModifierKeys.Control);
        }

        internal void OpenEditor(string initialText, VariablesSession variablesSession, ImportedNamespaceContextItem importedNamespaces)
        {
            (Editor.Document.Language as VBExpressionEditorSyntaxLanguage).RegisterProjectAssembly();

            // Clearing first means whitespace-only or empty initial text leaves an empty document
            // instead of the previous text.
            Editor.Document.SetText(string.Empty);
            // Must be set before InitializeHeaderAndFooter, which reads the variables from this
            // session.
            this._variablesSession = variablesSession;

            if (!string.IsNullOrWhiteSpace(initialText))
            {
                Editor.Document.SetText(initialText);
                // Places the caret after the loaded text so typing continues at the end.
                Editor.Caret.Offset = initialText.Length;
            }

            InitializeHeaderAndFooter(importedNamespaces);
        }

        private void InitSyntaxEditor()
        {
            // The language is assigned first, because both services below are registered on the
            // document's current language.
            this.Editor.Document.Language = _language;
            this.Editor.Document.Language.RegisterService<VBCompletionProvider>(this._customVBCompletion);
            this.Editor.Document.Language.RegisterService<CodeSnippetProvider>(VBSnippetsProvider.SnippetProvider);

            SetEditorStyleProperties();

            this.Editor.DocumentTextChanged += Editor_DocumentTextChanged;
            this.Editor.IsKeyboardFocusWithinChanged += Editor_IsKeyboardFocusWithinChanged;
            this.Editor.Unloaded += Editor_Unloaded;
            this.Editor.MouseRightButtonUp += Editor_MouseRightButtonUp;
            this.Editor.ActiveView.VisualElement.LostKeyboardFocus += EditorVisualElement_LostFocus;
            this.Editor.ActiveView.VisualElement.LostFocus += EditorVisualElement_LostFocus;

            //Focus so that IntelliPrompt snippets keys work from the start.
            this.Focus();

            _createVarPopup = new InputNamePopup(this.Editor);
            // HostControl is the editor itself, so the popup binds against the editor control.
            _createVarPopup.DataContext = this.HostControl;
            _createVarPopup.NameCommited += CreateVarPopup_NameCommited;
        }

        #region Editor Style

        private void SetEditorStyleProperties()
        {
            try
            {
                this.Editor.IsOverwriteModeActive = false;
                this.Editor.CanSplitHorizontally = false;
                this.Editor.CanSplitVertically = false;
                this.Editor.IsOutliningMarginVisible = false;
                this.Editor.IsSelectionMarginVisible = false;
                this.Editor.IsIndicatorMarginVisible = false;
                this.Editor.IsLineNumberMarginVisible = false;
                this.Editor.AcceptsTab = false;
                this.Editor.CanScrollPastDocumentEnd = true;
                this.Editor.IsMultiLine = true;
                this.Editor.Margin = this.Editor.BorderThickness = new System.Windows.Thickness(0d);
                this.Editor.HorizontalContentAlignment = Editor.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                this.Editor.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                this.Editor.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                this.Editor.VerticalScrollBarVisibility = Editor.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden;
                this.Editor.ContextMenu = ExpressionEditorResourcesDictionary.GetResources()["EditorContextMenu"] as System.Windows.Controls.ContextMenu;
            
            
                // These sit after the property assignments inside the same try, so they are added
                // only if no earlier assignment threw. Unload removes them again.
                this.Editor.InputBindings.Add(_showSnippetsCommandBinding);
                this.Editor.InputBindings.Add(_createVariableCommandBinding);
                this.Editor.InputBindings.Add(_showIntelliSenseCommandBinding);

         

            }
            catch
            {
                //Mute exception, in case a repeated set with the same value was made for the constant, read-only properties.
            }
        }
        #endregion

        #region IExpressionEditorInstance
        public bool AcceptsReturn
        {
            get
            {
                return this.Editor.IsMultiLine;
            }
            set
            {
                this.Editor.IsMultiLine = value;
            }
        }

        public bool AcceptsTab
        {
            get
            {
                return this.Editor.AcceptsTab;
            }
            set
            {
                this.Editor.AcceptsTab = value;
            }
        }

        /// <summary>
        /// Always reports focus, whatever the real keyboard state.
        /// </summary>
        public bool HasAggregateFocus
        {
            get
            {
                return true;
            }
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get
            {
                return this.Editor.HorizontalScrollBarVisibility;
            }
            set
            {
                this.Editor.HorizontalScrollBarVisibility = value;
            }
        }

        public System.Windows.Controls.Control HostControl
        {
            get { return this.Editor; }
        }
        int _maxLines;
        public int MaxLines
        {
            get
            {
                return _maxLines;
            }
            set
            {
                _maxLines = value;

                // Multi-line is kept on if MaxLines exceeds 1 or the current text already contains
                // Environment.NewLine. For example, with MaxLines = 1 and text "a\r\nb", the
                // editor stays multi-line. Text containing only "\n" does not count.
                Editor.IsMultiLine = _maxLines > 1 || (!string.IsNullOrEmpty(this.Text) && this.Text.Contains(Environment.NewLine));
            }
        }

        public int MinLines { get; set; }

        public string Text
        {
            get
            {
                return Editor.Document.CurrentSnapshot.Text;
            }
            set
            {
                Editor.Document.SetText(value);
            }
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get
            {
                return this.Editor.VerticalScrollBarVisibility;
            }
            set
            {
                this.Editor.VerticalScrollBarVisibility = value;
            }
        }

        public void ClearSelection()
        {
            this.Editor.ActiveView.Selection.Collapse();
        }

        public void Close()
        {
            this.Editor.IntelliPrompt.CloseAllSessions();
        }

        /// <summary>
        /// Clears IsControlSpace so the category filters start active, then requests a completion
        /// session with true as its second argument.
        /// </summary>
        public bool CompleteWord()
        {
            this._customVBCompletion.IsControlSpace = false;
            this._customVBCompletion.RequestSession(Editor.ActiveView, true);
            return true;
        }

        public string GetCommittedText()
        {
            return Editor.Document.CurrentSnapshot.Text;
        }

        /// <summary>
        /// Sets IsControlSpace so the session opens with every category filter inactive and the
        /// unfiltered list showing. Unlike CompleteWord, it passes false as the second argument.
        /// </summary>
        public bool GlobalIntellisense()
        {
            this._customVBCompletion.IsControlSpace = true;
            this._customVBCompletion.RequestSession(Editor.ActiveView, false);
            return true;
        }


        public bool ParameterInfo()
        {
            this.Editor.ActiveView.IntelliPrompt.RequestParameterInfoSession();
            // Returns true only if a parameter-info session is open after the request.
            return this.Editor.IntelliPrompt.Sessions[IntelliPromptSessionTypes.ParameterInfo] != null;
        }

        public bool QuickInfo()
        {
            this.Editor.ActiveView.IntelliPrompt.RequestQuickInfoSession();
            // Same pattern as ParameterInfo: true only if a quick-info session exists after the
            // request.
            return this.Editor.IntelliPrompt.Sessions[IntelliPromptSessionTypes.QuickInfo] != null;
        }

        #endregion

        #region Event Handlers

        void Editor_DocumentTextChanged(object sender, EditorSnapshotChangedEventArgs e)
        {
            // Opens completion automatically when the document goes from no content to some text
            // while no IntelliPrompt session is open. For example, typing "x" into an empty editor
            // pops the list with filters active. Later keystrokes don't trigger this, because the
            // old snapshot then has content.
            if (!string.IsNullOrEmpty(e.NewSnapshot.Text) &&
                e.OldSnapshot != null && !e.OldSnapshot.HasContent &&
                Editor.IntelliPrompt.Sessions.Count == 0)
            {
                this._customVBCompletion.IsControlSpace = false;
                this._customVBCompletion.RequestSession(Editor.ActiveView, false);
            }


            // Raised on every text change with a null sender, after any automatic completion
            // request.
            if (this.TextChanged != null)
                this.TextChanged(null, EventArgs.Empty);
        }

        public bool Copy()
        {
            Editor.ActiveView.CopyToClipboard();

            return true;
        }

        public bool Cut()
        {
            Editor.ActiveView.CutToClipboard();

            return true;
        }

        public bool Paste()
        {
            Editor.ActiveView.PasteFromClipboard();

            return true;
        }

        public bool Redo()
        {
            return Editor.Document.UndoHistory.Redo();
        }

        public bool Undo()
        {

            return Editor.Document.UndoHistory.Undo();
        }

        public bool IncreaseFilterLevel()
        {
            return false;
        }

        public bool DecreaseFilterLevel()
        {
            return false;
        }
        #endregion

        private void CreateVariableCommand_Executed()
        {
            // Returns silently when no variables session is set; otherwise the popup opens at the
            // editor's current rendered width.
            if (_variablesSession == null) return;

            _createVarPopup.Open(Editor.ActualWidth);
        }

        private bool CanCreateVariable()
        {
            // Requires a variables session whose primary selection currently holds an Activity,
            // since the new variable is added to that selection.
            return _variablesSession != null && _variablesSession.PrimarySelection != null &&
                _variablesSession.PrimarySelection.GetCurrentValue() is Activity;
        }

        void CreateVarPopup_NameCommited(object sender, TextCommitEventArgs e)
        {
            try
            {
                // An empty committed name does nothing.
                if (string.IsNullOrEmpty(e.Text))
                    return;

                Keyboard.Focus(Editor);
                // An expression type of void is passed as null, so CreateVariable receives no type
                // in that case.
                var type = _variablesSession.ExpressionType == typeof(void) ? null : _variablesSession.ExpressionType;
                ActivityBuilderExtension.AddVariable(ArgumentSetter.CreateVariable(e.Text, type), _variablesSession.PrimarySelection);

                // After the variable is added, the whole expression is replaced by the new name,
                // and the caret moves to its end.
                Text = e.Text;
                Editor.Caret.Offset = Text.Length;

            }
            catch (Exception ex)
            {
                // Any failure in focusing, creating or adding the variable is shown as an error
                // instead of propagating.
                ExceptionHelper.ShowError(ex, "Create Variable Error", false);
            }

        }

        void ShowSnippetsCommand_Executed()
        {
            Editor.ActiveView.IntelliPrompt.RequestInsertSnippetSession();
        }

        #region Event handlers

        private void EditorVisualElement_LostFocus(object sender, RoutedEventArgs e)
        {
            // Marking the focus-loss events handled stops later handlers along their route from
            // running, unless they are registered for handled events.
            e.Handled = true;
        }

        void Editor_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //For the ViewModel to be set with this control. 
            //Necessary for commands defined in the parent control
            Editor.ContextMenu.DataContext = this;
            Editor.ContextMenu.PlacementTarget = this.Editor;

            // The menu is opened manually here, and the event is marked handled so the right-click
            // goes no further.
            Editor.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        void Editor_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Forwards the editor's unload as Closing, with a null sender and the routed event
            // args.
            if (this.Closing != null)
                this.Closing(null, e);
        }

        void Editor_IsKeyboardFocusWithinChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (Editor.IsKeyboardFocusWithin)
            {
                // When focus lands on the editor but not on its active view's visual element,
                // focus is pushed into the view. This is deferred through the dispatcher at Send
                // priority.
                Editor.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (System.Windows.Threading.DispatcherOperationCallback)delegate (object arg)
                {
                    if (!Editor.ActiveView.VisualElement.IsKeyboardFocusWithin)
                    {
                        Editor.ActiveView.Focus();
                    }
                    return null;
                }, null);

                if (this.GotAggregateFocus != null)
                    this.GotAggregateFocus(null, EventArgs.Empty);
            }
            else if (!Editor.ActiveView.HasFocus && !_createVarPopup.HasFocused && !Editor.ContextMenu.IsFocused && !Editor.ContextMenu.IsKeyboardFocusWithin)
            {
                if (this.LostAggregateFocus != null)
                    this.LostAggregateFocus(null, EventArgs.Empty);
            }
        }
        #endregion
      
        private void InitializeHeaderAndFooter(ImportedNamespaceContextItem importedNamespaces)
        {
            StringBuilder contentBuilder = new StringBuilder();
            // importedNamespaces must not be null, since it is enumerated unconditionally. Each
            // namespace becomes one Imports line.
            foreach (string importedNamespace in importedNamespaces.ImportedNamespaces)
            {
                contentBuilder.AppendLine("Imports " + importedNamespace);
            }
            contentBuilder.AppendLine();
            contentBuilder.AppendLine("Shared Class Expression");
            contentBuilder.AppendLine("Shared Sub ExpressionValue");
            if (_variablesSession != null && _variablesSession.Variables != null)
            {
                foreach (KeyValuePair<string, System.Type> variable in _variablesSession.Variables)
                {
                    contentBuilder.Append("Dim ");
                    contentBuilder.Append(variable.Key);
                    contentBuilder.Append(" As ");
                    StringBuilder typeName = new StringBuilder(variable.Value.FriendlyName(true, false));
                    // Converts angle and square brackets to VB syntax. For example,
                    // "Dictionary<String, Int32>" becomes "Dictionary(of String, Int32)" and
                    // "String[]" becomes "String()".
                    typeName = typeName.Replace("<", "(of ").Replace(">", ")").Replace("[", "(").Replace("]", ")");
                    contentBuilder.Append(typeName);
                    contentBuilder.AppendLine();
                }
            }
            // The header ends with "Return ", so the visible document text is read as the value
            // returned from ExpressionValue, closed by the footer's End Sub and End Class.
            contentBuilder.Append("\r\nReturn ");
            string footer = "\r\nEnd Sub\r\nEnd Class";
            Editor.Document.SetHeaderAndFooterText(contentBuilder.ToString(), footer);
        }

        public void Focus()
        {
            // Focusing is deferred to the dispatcher at Send priority. GotAggregateFocus below is
            // therefore raised before the focus change actually runs.
            Editor.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (System.Windows.Threading.DispatcherOperationCallback)delegate (object arg)
            {
               //Focus so that IntelliPrompt snippets keys work from the start.
               Editor.Focus();
               Editor.ActiveView.Focus();
               return null;
            }, null);
               
            if (GotAggregateFocus != null)
                GotAggregateFocus(null, EventArgs.Empty);
        }

        public event EventHandler Closing;

        public event EventHandler GotAggregateFocus;

        public event EventHandler LostAggregateFocus;

        public event EventHandler TextChanged;

        public bool CanCompleteWord()
        {
            return true;
        }

        public bool CanCopy()
        {
            return true;
        }

        public bool CanCut()
        {
            return true;
        }

        public bool CanDecreaseFilterLevel()
        { return false; }

        public bool CanGlobalIntellisense()
        {
            return true;
        }

        public bool CanIncreaseFilterLevel()
        {
            return false;
        }

        public bool CanParameterInfo()
        {
            return true;
        }

        public bool CanPaste()
        {
            return true;
        }

        public bool CanQuickInfo()
        {
            return true;
        }

        public bool CanRedo()
        {
            // Both undo checks defer to the document's undo history, so they follow Undo and Redo
            // exactly.
            return Editor.Document.UndoHistory.CanRedo;
        }

        public bool CanUndo()
        {
            return Editor.Document.UndoHistory.CanUndo;
        }

        /// <summary>
        /// Reverses what InitSyntaxEditor and SetEditorStyleProperties attached. Calling it before
        /// the editor has been accessed creates and initializes the editor first, then detaches
        /// everything.
        /// </summary>
        internal void Unload()
        {
            this.Editor.DocumentTextChanged -= Editor_DocumentTextChanged;
            this.Editor.IsKeyboardFocusWithinChanged -= Editor_IsKeyboardFocusWithinChanged;
            this.Editor.Unloaded -= Editor_Unloaded;
            this.Editor.MouseRightButtonUp -= Editor_MouseRightButtonUp;
            this.Editor.ActiveView.VisualElement.LostKeyboardFocus -= EditorVisualElement_LostFocus;
            this.Editor.ActiveView.VisualElement.LostFocus -= EditorVisualElement_LostFocus;
            _createVarPopup.NameCommited -= CreateVarPopup_NameCommited;
            this.Editor.Document.Language.UnregisterService<VBCompletionProvider>();
            this.Editor.Document.Language.UnregisterService(VBSnippetsProvider.SnippetProvider);
            Editor.InputBindings.Remove(_showSnippetsCommandBinding);
            Editor.InputBindings.Remove(_createVariableCommandBinding);
            Editor.InputBindings.Remove(_showIntelliSenseCommandBinding);
        }
    }
}

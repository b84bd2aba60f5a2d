/*
 * Dialog view model that holds one selector editor at a time and runs the commands around it.
 * Editing starts in the hierarchy editor when the argument is plain text, and otherwise in the
 * expression editor. SwitchEditorCommand moves between the hierarchy editor and either the
 * expression editor, when an owner activity exists, or a plain text editor. The indicate, repair
 * and UI-tree commands get UiElements by minimizing the main window or by opening a dialog, then
 * hand them to the current editor under a wait cursor. Save records SaveChanges and the editor's
 * resulting argument in bindable Catel properties, while Cancel only clears SaveChanges.
 */
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Catel.Windows;
using System;
using System.Activities;
using System.Activities.Presentation.Model;
using System.Windows;
using System.Windows.Input;
using UiPath.SelectorEditor.LocalizationResources;
using UiPath.SelectorEditor.Models;

namespace UiPath.SelectorEditor
{
    public class SelectorEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolved from the ServiceLocator in each constructor and passed to every editor model
        /// this class creates.
        /// </summary>
        private readonly ITagHierarchyFactory _tagHierarchyFactory;
        /// <summary>
        /// Null when the parameterless constructor is used. That makes CanEditExpression false, so
        /// leaving the hierarchy editor goes to the text editor.
        /// </summary>
        private readonly ModelItem _ownerActivity;

        /// <summary>
        /// All commands are created in InitCommands; among them, only RepairSelectorCommand has a
        /// can-execute condition.
        /// </summary>
        public Command IndicateElementCommand { get; private set; }
        public Command IndicateRelativeElementCommand { get; private set; }
        public Command RepairSelectorCommand { get; private set; }
        public Command ShowUiTreeCommand { get; private set; }
        public Command SwitchEditorCommand { get; private set; }
        public Command CancelCommand { get; private set; }
        public Command SaveCommand { get; private set; }
        public Command CopyCommand { get; private set; }
        public Command PasteCommand { get; private set; }
        public Command ValidateCommand { get; private set; }

        #region [----Commands-methods----]

        /// <summary>
        /// Saves the window state and minimizes the main window while the user points at an
        /// element. The finally block puts the old state back, and the WindowState setter also
        /// activates the window. On an exception the error is shown and null is returned.
        /// </summary>
        private global::UiPath.Core.UiElement IndicateElement()
        {
            var ws = WindowState;
            try
            {
                WindowState = WindowState.Minimized;
                var newElement = global::UiPath.Core.UiElement.SelectNode(Settings.UIStrategy);

                return newElement;
            }
            catch (Exception ex)
            {               
                System.Diagnostics.Trace.TraceError(ex.ToString());
                MessageBox.Show(Application.Current.GetActiveWindow(), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                WindowState = ws;
            }

            return null;
        }

        /// <summary>
        /// Indicates a new target and passes it to the current editor; a null result leaves the
        /// editor untouched.
        /// </summary>
        private void OnIndicateElementCommandExecute()
        {
            var newElement = IndicateElement();
            if (newElement == null)
            {
                return;
            }

            // Requeries command states, since RepairSelectorCommand depends on which editor is
            // current.
            RaiseCommandsCanExecuteChanged();

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                CurrentSelectorEditorModel?.UpdateTarget(newElement);
            }
            catch (Exception ex)
            {                
                System.Diagnostics.Trace.TraceError(ex.ToString());
                MessageBox.Show(Application.Current.GetActiveWindow(), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The cursor is reset in finally, so a failed update does not leave the wait
                // cursor showing.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// For editors other than the hierarchy editor, the current selector text must be readable,
        /// non-blank and parseable before an anchor can be indicated. Each failure shows its own
        /// message and stops there. The hierarchy editor skips these checks.
        /// </summary>
        private void OnIndicateRelativeElementCommandExecute()
        {
            if (!(CurrentSelectorEditorModel is SelectorHierarchyViewModel))
            {
                //Make sure the selector could be parsed
                var selectorText = "";
                try
                {
                    // If reading the text throws, the user gets the expression-selector message
                    // and no element is indicated.
                    selectorText = CurrentSelectorEditorModel.GetSelectorText();
                }
                catch
                {
                    MessageBox.Show(Application.Current.GetActiveWindow(), strings.IndicateRelative_ExpressionSelector, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(selectorText))
                {
                    MessageBox.Show(Application.Current.GetActiveWindow(), strings.IndicateRelative_EmptySelector, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    // Built only to see whether parsing throws; the result is discarded.
                    var selector = new global::UiPath.Core.Selector(selectorText);
                }
                catch
                {
                    MessageBox.Show(Application.Current.GetActiveWindow(), strings.IndicateRelative_InvalidSelector, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            var newElement = IndicateElement();
            if (newElement == null)
            {
                return;
            }

            RaiseCommandsCanExecuteChanged();

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The indicated element becomes the anchor of the current editor, and errors are
                // shown instead of thrown.
                CurrentSelectorEditorModel.UpdateAnchor(newElement);
            }
            catch (Exception ex)
            {      
                System.Diagnostics.Trace.TraceError(ex.ToString());
                MessageBox.Show(Application.Current.GetActiveWindow(), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Repair works only in the hierarchy editor; in any other editor it returns before the
        /// user is asked to indicate anything.
        /// </summary>
        private void OnRepairSelectorCommandExecute()
        {
            var hierarchy = CurrentSelectorEditorModel as SelectorHierarchyViewModel;
            if (hierarchy == null)
            {
                return;
            }

            var newElement = IndicateElement();
            if (newElement == null)
            {
                return;
            }

            RaiseCommandsCanExecuteChanged();

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                hierarchy.RepairSelector(newElement);
            }
            catch (Exception ex)
            {                
                System.Diagnostics.Trace.TraceError(ex.ToString());
                MessageBox.Show(Application.Current.GetActiveWindow(), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Opens the UI tree dialog, seeded with the hierarchy editor's current target and anchor,
        /// or with nulls for any other editor. On OK, the target and anchor come from the nodes
        /// marked in the dialog. If neither is marked, the selected node becomes the target.
        /// </summary>
        private void OnShowUiTreeCommandExecute()
        {
            try
            {
                var hierarchy = CurrentSelectorEditorModel as SelectorHierarchyViewModel;

                UiTreeViewModel viewModel;
                if (hierarchy != null)
                {
                    hierarchy.GetTargetElemets(out global::UiPath.Core.UiElement target, out global::UiPath.Core.UiElement anchor);
                    viewModel = new UiTreeViewModel(target, anchor);
                }
                else
                { viewModel = new UiTreeViewModel(null, null); }

                // ShowDialog returns a nullable bool; only true counts, so a cancelled or closed
                // dialog changes nothing.
                var showResult = ServiceLocator.Default
                    .ResolveType<Catel.Services.IUIVisualizerService>()
                    .ShowDialog(viewModel);

                if (showResult.HasValue && showResult.Value)
                {
                    // Elements are cloned because each tree node disposes its own element when
                    // finalized, and the editor needs copies that outlive the dialog.
                    var target = viewModel.TargetElementNode?.Element?.Clone();
                    var anchor = viewModel.RelativeElementNode?.Element?.Clone();
                    if (target == null && anchor == null)
                    {
                        target = viewModel.SelectedNode?.Element?.Clone();
                    }

                    RaiseCommandsCanExecuteChanged();

                    Mouse.OverrideCursor = Cursors.Wait;

                    // Either value may be null here, for example a target with no anchor.
                    CurrentSelectorEditorModel.UpdateTargetAndAnchor(target, anchor);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
                MessageBox.Show(Application.Current.GetActiveWindow(), ex.Message, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Leaving the hierarchy editor goes to the expression editor when an owner activity
        /// exists, built from ApplySelectorChanges. Without an owner activity it goes to the text
        /// editor, built from the plain text. Entering the hierarchy editor checks the text first
        /// and lets the user go on without it.
        /// </summary>
        private void OnSwitchEditorCommandExecute()
        {
            try
            {
                if (!(CurrentSelectorEditorModel is SelectorHierarchyViewModel))
                {
                    //switch to selector hierarchy editor
                    string selectorText;
                    try
                    {
                        selectorText = CurrentSelectorEditorModel.GetSelectorText();
                    }
                    catch
                    {
                        if (MessageBox.Show(Application.Current.GetActiveWindow(), strings.SelectorEditor_Switch_ExpressionSelector, strings.ErrorMessageBox_Switch_Question, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                        { return; }
                        // On OK the hierarchy editor is built from null instead of the current
                        // text.
                        selectorText = null;
                    }

                    try
                    {
                        // Blank text skips the parse check and is passed on unchanged.
                        if (!string.IsNullOrWhiteSpace(selectorText))
                        {
                            var selector = new global::UiPath.Core.Selector(selectorText);
                        }
                    }
                    catch
                    {
                        if (MessageBox.Show(Application.Current.GetActiveWindow(), strings.SelectorEditor_Switch_InvalidSelector, strings.ErrorMessageBox_Switch_Question, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                        { return; }
                        selectorText = null;
                    }

                    Mouse.OverrideCursor = Cursors.Wait;
                    // Assigned only at the end, so a failed switch keeps the previous editor.
                    CurrentSelectorEditorModel = new SelectorHierarchyViewModel(selectorText, _tagHierarchyFactory);
                }
                else
                {
                    //switch to expression editor (or to manual editor)
                    Mouse.OverrideCursor = Cursors.Wait;
                    if (CanEditExpression)
                    {
                        var argument = CurrentSelectorEditorModel.ApplySelectorChanges();
                        CurrentSelectorEditorModel = new SelectorExpressionModel(_ownerActivity, argument, _tagHierarchyFactory);
                    }
                    else
                    {
                        var selectorText = CurrentSelectorEditorModel.GetSelectorText();
                        CurrentSelectorEditorModel = new TextEditorModel(selectorText, _tagHierarchyFactory);
                    }
                }
                // The cursor is reset here and in the catch rather than in a finally. The early
                // returns above happen before the wait cursor is set.
                Mouse.OverrideCursor = null;
            }
            catch(Exception ex)
            {
                Mouse.OverrideCursor = null;
                System.Diagnostics.Trace.TraceError(ex.ToString());

                // SwitchButtonContent still names the editor the user tried to reach, because
                // CurrentSelectorEditorModel was not replaced.
                var errorText = string.Format(global::UiPath.SelectorEditor.LocalizationResources.ExceptionMessages.ErrorOcurredSwitchingEditor, SwitchButtonContent);
                errorText += Environment.NewLine + ex.Message;
                MessageBox.Show(Application.Current.GetActiveWindow(), errorText, strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnCopyCommandExecute()
        {
            CurrentSelectorEditorModel.CopyToClipboard();
        }

        private void OnPasteCommandExecute()
        {
            CurrentSelectorEditorModel.PasteFromClipboard();
        }

        private void OnCancelCommandExecute()
        {
            // Only the flag changes; SelectorArgument keeps its current value.
            SaveChanges = false;
        }

        /// <summary>
        /// Records the outcome: SaveChanges becomes true, and SelectorArgument becomes whatever the
        /// current editor produces from its changes.
        /// </summary>
        private void OnSaveCommandExecute()
        {
            SaveChanges = true;
            SelectorArgument = CurrentSelectorEditorModel.ApplySelectorChanges();
        }

        private void OnValidateCommandExecute()
        {
            this.CurrentSelectorEditorModel?.Validate();
        }

        #endregion

        /// <summary>
        /// Condition for RepairSelectorCommand: true only while the hierarchy editor is current.
        /// </summary>
        private bool HierarchyCommandsCanExecute()
        {
            return CurrentSelectorEditorModel is SelectorHierarchyViewModel;
        }

        /// <summary>
        /// Requeries these five commands so bound buttons pick up a change of editor or element.
        /// </summary>
        private void RaiseCommandsCanExecuteChanged()
        {
            IndicateElementCommand.RaiseCanExecuteChanged();
            IndicateRelativeElementCommand.RaiseCanExecuteChanged();
            RepairSelectorCommand.RaiseCanExecuteChanged();
            ShowUiTreeCommand.RaiseCanExecuteChanged();
            ValidateCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Both constructors call this first, because RaiseCommandsCanExecuteChanged dereferences
        /// the command properties. The four element commands also requery all states after each run
        /// through their Executed event.
        /// </summary>
        private void InitCommands()
        {
            IndicateElementCommand = new Command(OnIndicateElementCommandExecute);
            IndicateRelativeElementCommand = new Command(OnIndicateRelativeElementCommandExecute);
            RepairSelectorCommand = new Command(OnRepairSelectorCommandExecute, HierarchyCommandsCanExecute);
            ShowUiTreeCommand = new Command(OnShowUiTreeCommandExecute);

            // One local handler is shared by the four Executed subscriptions below.
            void raiseChanges(object s, CommandExecutedEventArgs e) => RaiseCommandsCanExecuteChanged();
            IndicateElementCommand.Executed += raiseChanges;
            IndicateRelativeElementCommand.Executed += raiseChanges;
            RepairSelectorCommand.Executed += raiseChanges;
            ShowUiTreeCommand.Executed += raiseChanges;

            ValidateCommand = new Command(OnValidateCommandExecute);
            SwitchEditorCommand = new Command(OnSwitchEditorCommandExecute);
            CopyCommand = new Command(OnCopyCommandExecute);
            PasteCommand = new Command(OnPasteCommandExecute);
            CancelCommand = new Command(OnCancelCommandExecute);
            SaveCommand = new Command(OnSaveCommandExecute);
        }

        /// <summary>
        /// Starts with an empty hierarchy editor and no owner activity, so expression editing is
        /// unavailable and SelectorArgument is not assigned.
        /// </summary>
        public SelectorEditorViewModel()
        {
            InitCommands();

            _tagHierarchyFactory = ServiceLocator.Default.ResolveType<ITagHierarchyFactory>();
            CurrentSelectorEditorModel = new SelectorHierarchyViewModel(_tagHierarchyFactory);

            // Raised explicitly so bindings read the button caption for the initial editor.
            RaisePropertyChanged(() => SwitchButtonContent);
        }

        /// <summary>
        /// Tries the hierarchy editor first, for a selector given as plain text. If the argument
        /// holds an expression or reading it throws, which is written to the console, the
        /// expression editor is used with the argument as passed in.
        /// </summary>
        public SelectorEditorViewModel(ModelItem ownerActivity, InArgument<string> selectorArgument)
        {
            InitCommands();

            _tagHierarchyFactory = ServiceLocator.Default.ResolveType<ITagHierarchyFactory>();
            // A null argument is replaced by an empty InArgument, so the helper calls below get an
            // object.
            SelectorArgument = selectorArgument ?? new InArgument<string>();
            _ownerActivity = ownerActivity;

            try
            {
                if (!ArgumentHelper.ArgumentContainsExpression(SelectorArgument))
                {
                    var text = ArgumentHelper.GetArgumentText(SelectorArgument);
                    CurrentSelectorEditorModel = new SelectorHierarchyViewModel(text, _tagHierarchyFactory);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
            }

            // Still null here when the argument held an expression or the hierarchy editor could
            // not be built.
            if (CurrentSelectorEditorModel == null)
            {
                CurrentSelectorEditorModel = new SelectorExpressionModel(ownerActivity, selectorArgument, _tagHierarchyFactory);
            }

            RaisePropertyChanged(() => SwitchButtonContent);
            RaisePropertyChanged(() => CurrentSelectorEditorModel);
        }

        /// <summary>
        /// Register the SaveChanges property so it is known in the class.
        /// </summary>
        public static readonly PropertyData SaveChangesProperty = RegisterProperty("SaveChanges", typeof(bool));
        /// <summary>
        /// Gets or sets the SaveChanges value.
        /// </summary>
        public bool SaveChanges
        {
            // Backed by Catel's property store, so each change raises a property change
            // notification.
            get { return GetValue<bool>(SaveChangesProperty); }
            set { SetValue(SaveChangesProperty, value); }
        }

        /// <summary>
        /// Register the CurrentSelectorEditorModel property so it is known in the class.
        /// </summary>
        public static readonly PropertyData CurrentSelectorEditorModelProperty = RegisterProperty("CurrentSelectorEditorModel", typeof(ISelectorEditor));
        /// <summary>
        /// Gets or sets the CurrentSelectorEditorModel value.
        /// </summary>
        public ISelectorEditor CurrentSelectorEditorModel
        {
            get { return GetValue<ISelectorEditor>(CurrentSelectorEditorModelProperty); }
            // Private setter: only this class replaces the editor, and OnPropertyChanged refreshes
            // SwitchButtonContent each time.
            private set { SetValue(CurrentSelectorEditorModelProperty, value); }
        }

        /// <summary>
        /// Register the SelectorArgument property so it is known in the class.
        /// </summary>
        public static readonly PropertyData SelectorArgumentProperty = RegisterProperty("SelectorArgument", typeof(InArgument<string>));
        /// <summary>
        /// Gets or sets the SelectorArgument value.
        /// </summary>
        public InArgument<string> SelectorArgument
        {
            get { return GetValue<InArgument<string>>(SelectorArgumentProperty); }
            // Assigned only in the owner-activity constructor and by Save.
            private set { SetValue(SelectorArgumentProperty, value); }
        }

       
        /// <summary>
        /// Reads and writes the main window's state; when there is no Application it reads as
        /// Normal and writes are ignored.
        /// </summary>
        public WindowState WindowState
        {
            get
            {
                if (Application.Current != null)
                {
                    return Application.Current.MainWindow.WindowState;
                }
                return WindowState.Normal;
            }
            set
            {
                //the main window is minimized for indicating more easily an element in the UI.
                //after accessing the selected element, window is restored and called activate
                if (Application.Current != null)
                {
                    Application.Current.MainWindow.WindowState = value;
                    if (value != WindowState.Minimized)
                    {
                        Application.Current.MainWindow.Activate();
                    }
                }
            }
        }

        /// <summary>
        /// Caption of the switch button, naming the editor it switches to. In the hierarchy editor
        /// this is the expression editor, or the manual editor when there is no owner activity. In
        /// any other editor it names the hierarchy selector editor.
        /// </summary>
        public string SwitchButtonContent
        {
            get
            {
                if (CurrentSelectorEditorModel is SelectorHierarchyViewModel)
                {
                    if (!CanEditExpression)
                    {
                        return strings.ManualEditor_Title;
                    }
                    return strings.ExpressionEditor_Title;
                }
                return strings.SelectorEditor_Title;
            }
        }

        public bool CanEditExpression
        {
            get
            {
                // Depends only on the owner activity, which is fixed at construction.
                return _ownerActivity != null;
            }
        }

        public override string Title => strings.SelectorEditor_Title;

        /// <summary>
        /// Keeps the switch button caption in step whenever the current editor or CanEditExpression
        /// is reported as changed.
        /// </summary>
        protected override void OnPropertyChanged(Catel.Data.AdvancedPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName.Equals(nameof(CanEditExpression)))
            {
                RaisePropertyChanged(nameof(SwitchButtonContent));
            }
            if (e.PropertyName.Equals(nameof(CurrentSelectorEditorModel)))
            {
                RaisePropertyChanged(nameof(SwitchButtonContent));
            }
        }

    }

}

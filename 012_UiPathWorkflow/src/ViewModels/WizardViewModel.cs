/*
 * Drives a recording window whose state lives in the shared RecordingManager.Instance: the
 * constructor initializes that manager with a profile, Web by default. Each wizard action
 * minimizes the window while the manager processes it, then restores it. Saving stores the
 * manager's result in a field that callers read with GetResult after the window closes. Closing
 * during a recording asks whether to keep the output: Yes saves it, No discards it and Cancel
 * keeps the window open.
 */
using System;
using System.Activities;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using UiPath.Workflow.Properties;
using UiPath.Workflow.Wizards;
using UiPath.Studio.Workflow.Wizards.Recording;

namespace UiPath.Workflow.ViewModels
{
    public class WizardViewModel : Screen, IViewAware
    {
        #region Fields

        ICommand _openWizardCommand;
        ICommand _saveRecordingCommand;
        Activity _recordedActivity;

        #endregion


        #region Public Methods

        public ICommand OpenWizardCommand
        {
            get
            {
                if (_openWizardCommand == null)
                {
                    // The parameter is the action name; "StopRecording" closes the window instead
                    // of recording a step.
                    _openWizardCommand = new RelayCommand(
                        param => OpenWizard(param as string));
                }
                return _openWizardCommand;
            }
        }

        public ICommand SaveRecordingCommand
        {
            get
            {
                if (_saveRecordingCommand == null)
                {
                    // Saves first and then requests close, which still passes through CanClose;
                    // enabled only while recording.
                    _saveRecordingCommand = new RelayCommand(
                        param =>
                        {
                            SaveRecording();
                            TryCloseAsync();
                        }
                        , param => RecordingStarted);
                }
                return _saveRecordingCommand;
            }
        }

        public static bool RecordingStarted
        {
            // Read from the shared manager on every access.
            get { return RecordingManager.Instance.IsRecording(); }
        }

        #endregion

        #region Properties

        public string Title { get; private set; }

        #endregion

        #region Private Methods

        Window GetWindow()
        {
            // Returns null when the view isn't a Window; callers assume it is one.
            return GetView() as Window;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The default profile is Web.
        /// </summary>
        public WizardViewModel() : this(RecordingProfile.Web) { }

        public WizardViewModel(RecordingProfile profile)
        {
            // The title uses the profile's enum name, so Web gives "Web Recording".
            Title = string.Format("{0} Recording", profile.ToString());
            RecordingManager.Instance.InitRecordingManager(profile);
        }
        #endregion

        #region Protected Methods

        protected override void OnViewLoaded(object view)
        {
            ((Window)view).Activate();
            base.OnViewLoaded(view);
        }

        private void OpenWizard(string action)
        {
            if (action == "StopRecording")
            {
                TryCloseAsync();
                return;
            }
            // Minimized while the step is processed; the finally block restores it whether or not
            // the step succeeded.
            GetWindow().WindowState = WindowState.Minimized;
            try
            {
                RecordingManager.Instance.ProcessWizard(action);
            }
            catch (Exception e)
            {
                GetWindow().WindowState = WindowState.Normal;
                // Failures are wrapped with a message and shown after the window is restored.
                new Exception("Step was not recorded successfully.", e).ShowError();
            }
            finally
            {
                GetWindow().WindowState = WindowState.Normal;
            }
        }

        private void SaveRecording()
        {
            _recordedActivity = RecordingManager.Instance.GetRecordingResult();
        }

        public Activity GetResult()
        {

            // Null until SaveRecording has run.
            return _recordedActivity;
        }
        #endregion

        #region Events

        public static Activity GenerateSpecificWizard(string wizard)
        {
            // Delegates to the shared recording manager.
            return RecordingManager.Instance.GenerateSpecificWizard(wizard);
        }

        public void PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape requests close, which goes through CanClose.
                TryCloseAsync();
            }
        }

        public void OnClickDemo(object sender, EventArgs e)
        {
            using (var wizardHelpLink = new Process())
            {
                wizardHelpLink.StartInfo.UseShellExecute = true;
                wizardHelpLink.StartInfo.FileName = Resources.RecordingDemoLink;
                wizardHelpLink.Start();
            }
        }

        public override System.Threading.Tasks.Task<bool> CanCloseAsync(System.Threading.CancellationToken cancellationToken = default) { var result = new System.Threading.Tasks.TaskCompletionSource<bool>(); CanClose(result.SetResult); return result.Task; }

        public void CanClose(Action<bool> callback)
        {
            // With no recording in progress the window closes without asking.
            if (!RecordingStarted)
            {
                callback(true);
                return;
            }
            // The prompt is owned by this window's handle.
            var messageBoxResult = NativeMessageBox.ShowYesNoCancelQuestion("Do you want to keep the recorded output?", "Question", (GetWindow().GetIntPtr()));
            if (messageBoxResult == NativeMessageBox.MessageBoxResult.Yes)
            {
                SaveRecording();
            }
            // Yes and No both close; only Cancel keeps the window open.
            var close = messageBoxResult != NativeMessageBox.MessageBoxResult.Cancel;
            callback(close);
        }

        public static void Closing()
        {
            // Persists the application settings.
            Settings.Default.Save();
        }
        #endregion
    }
}

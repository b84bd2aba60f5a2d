/*
 * Drives the license wizard window: it picks a starting state from the current license, collects
 * email and key, and activates in one of three ways. Activation can happen online, through a
 * licensing service, or offline with a copied request code and a pasted server response. The
 * constructor decides RegistrationState before bindings are notified; wizard pages and buttons
 * then route through ValidateAndActivate, the Enter-key handlers and lazily built commands.
 * AutoValidateAndActivate checks input and either activates at once or advances the wizard, while
 * ManualValidateAndActivate finishes the offline path. Activate closes the window on success;
 * failures show a task dialog whose text can be copied.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Wizard;
using Ookii.Dialogs.Wpf;
using UiPath.Core.Licensing;
using UiPath.Core.Licensing.EnumExtensions;
using License = UiPath.Core.Licensing.License;
using UiPath.Workflow.Services.Interfaces;
using Resources = UiPath.Workflow.Properties.Resources;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for WelcomeDialog.xaml
    /// </summary>
    public partial class WelcomeDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Pages opened in the default browser through OpenLink.
        /// </summary>
        private const string ActivationHelpLink = "https://docs.studio-vendor.example/activating-your-studio-license";
        private const string ThankYouTrialLink = "https://www.studio-vendor.example/thank-you-trial";
        private const string ThankYouActivationLink = "https://www.studio-vendor.example/thank-you-activating";
        private const string ContactUsLink = "http://www.studio-vendor.example/contact-us";
        private const string RenewCommunityLink = "http://www.studio-vendor.example/renew-community-license";
        private const string RequestTrialExtensionLink = "http://www.studio-vendor.example/trial-extension";

        private string _email;
        private string _code;
        private bool _trialMode;
        private bool _activateCommunity;
        private string _trialRemaining;
        private bool _onlineActivation;
        private string _serverResponse;

        /// <summary>
        /// Static, so the connectivity check in RegisterPage_Selected runs once per process, not
        /// once per dialog.
        /// </summary>
        private static bool s_connectionChecked = false;
        /// <summary>
        /// May be null; each use either checks for null or is guarded by CanAcquireLicense, which
        /// is false without a service.
        /// </summary>
        private readonly IOrchestratorLicensingService _orchestratorLicensingService;

        #region Properties        

        /// <summary>
        /// Plain auto-property with no notification; the constructor raises the change once after
        /// choosing the state, and Activate sets Activated just before closing.
        /// </summary>
        public RegistrationState RegistrationState { get; set; }


        public string Email
        {
            get { return _email;}
            set
            {
                _email = value;
                OnNotifyPropertyChanged(nameof(Email));
            }
        }

        public string Code
        {
            get { return _code;}
            set
            {
                _code = value;
                OnNotifyPropertyChanged(nameof(Code));
            }
        }

        public bool TrialMode
        {
            get { return _trialMode;}
            set
            {
                _trialMode = value;
                OnNotifyPropertyChanged(nameof(TrialMode));
            }
        }

        public bool ActivateCommunity
        {
            get { return _activateCommunity;}
            set
            {
                _activateCommunity = value;
                OnNotifyPropertyChanged(nameof(ActivateCommunity));
            }
        }

        public string TrialRemaining
        {
            get { return _trialRemaining;}
            set
            {
                _trialRemaining = value;
                OnNotifyPropertyChanged(nameof(TrialRemaining));
            }
        }

        public bool OnlineActivation
        {
            get { return _onlineActivation;}
            set
            {
                _onlineActivation = value;
                OnNotifyPropertyChanged(nameof(OnlineActivation));
            }
        }

        public string ServerResponse
        {
            get { return _serverResponse; }
            set
            {
                _serverResponse = value;
                OnNotifyPropertyChanged(nameof(ServerResponse));
            }
        }

        /// <summary>
        /// Captured once at construction from License.DeviceId.
        /// </summary>
        public string DeviceId { get; private set; }

        /// <summary>
        /// Offline activation request; filled on the first visit to manual step 1 and reused
        /// afterwards, with its change raised by hand.
        /// </summary>
        public string RequestCode { get; set; }

        #endregion

        #region Constructors

        public WelcomeDialog(IOrchestratorLicensingService orchestratorLicensingService)
        {
            _orchestratorLicensingService = orchestratorLicensingService;

            // Assigned before InitializeComponent so the first bindings see them;
            // CanAcquireLicense has no change notification, so its value is fixed from here on.
            DeviceId = License.DeviceId;
            Email = License.Email;
            OnlineActivation = true;
            CanAcquireLicense = _orchestratorLicensingService != null && _orchestratorLicensingService.CanAcquire;

            InitializeComponent();

            // The welcome page is the default; the branches below only change RegistrationState or
            // show an error, and none of them selects a different page.
            WelcomeWizard.SelectedPage = WelcomePage;

            // Checks run in order and the first match wins: an activated but unregistered license
            // is InCommunity even if its trial has expired, and a registered, expired license is
            // LicenseExpired before maintenance is looked at.
            if (License.Activated && !License.Registered)
            {
                RegistrationState = RegistrationState.InCommunity;
            }
            else if (License.Registered && License.LicenseExpired)
            {
                RegistrationState = RegistrationState.LicenseExpired;
            }
            else if (License.TrialExpired)
            {
                RegistrationState = RegistrationState.CommunityExpired;
            }
            else if (!License.Registered)
            {
                WelcomeWizard.SelectedPage = WelcomePage;
            }
            else if (!License.InMaintenance)
            {
                // Reached only for a registered license that is not expired, has no expired trial
                // and is outside maintenance.
                RegistrationState = RegistrationState.MaintenanceExpired;
            }
            else
            {
                // Remaining case: registered, unexpired, trial not expired and in maintenance;
                // reports the last license error with device, machine and user details and leaves
                // RegistrationState at its default.
                ShowError(string.Format(Properties.Resources.ErrorActivation,
                        (int)License.LastError,
                        License.GetLastErrorDescription(),
                        License.LicenseStatus.FriendlyName(),
                        License.DeviceId,
                        Environment.MachineName,
                        Environment.UserName));
            }

            // Needed because RegistrationState has no notifying setter.
            OnNotifyPropertyChanged(nameof(RegistrationState));
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shared handler: the event source decides which page's validation runs, and any other
        /// source is ignored.
        /// </summary>
        private void ValidateAndActivate(object sender, RoutedEventArgs e)
        {
            if (e.Source == RegisterPage)
            {
                AutoValidateAndActivate();
            }
            else if(e.Source == ManualActivationStep3Page)
            {
                ManualValidateAndActivate();
            }
        }

        private void AutoValidateAndActivate()
        {
            // An empty email is rejected before the format check, with focus moved to the field.
            if (String.IsNullOrWhiteSpace(Email))
            {
                txtEmail.Focus();
                MessageBox.Show(this, "Please enter a valid email address.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            var _validationRegex = new Regex(@"[^\s@]+@([^\s@.,]+\.)+[^\s@.,]{2,}$");
            var validated = _validationRegex.Match(Email).Success;
            if (!validated)
            {
                MessageBox.Show(this, "Please enter a valid email address.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtEmail.Focus();
                return;
            }

            // A key is required only for a regular license; community registration goes ahead with
            // the email alone.
            if (!ActivateCommunity 
                && String.IsNullOrWhiteSpace(Code))
            {
                MessageBox.Show(this, "Please enter a License Key.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // Offline mode advances the wizard to the next page instead of activating.
            if (OnlineActivation)
            {
                Activate(true);
            }
            else
            {
                WelcomeWizard.GoToNextPage();
            }
        }

        private void ManualValidateAndActivate()
        {
            // The pasted response is the only input checked here.
            if(string.IsNullOrWhiteSpace(ServerResponse))
            {
                MessageBox.Show(this, "Please enter Activation Response.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            Activate(false);
        }

        /// <summary>
        /// Picks one of three paths: online without acquisition uses email and key, online with
        /// acquisition goes through the service using the email only, and offline combines email,
        /// key and the pasted server response. status starts as the current license status, is
        /// updated by reference on the License paths, and is shown in the error text.
        /// </summary>
        private bool Activate(bool online)
        {
            var result = false;
            var status = License.LicenseStatus;

            if (online && !CanAcquireLicense)
            {
                result = License.Activate(Email, Code, ref status);
            }
            else if(online && CanAcquireLicense)
            {
                result = _orchestratorLicensingService.AcquireLicense(Email);
            }
            else
            {
                result = License.ActivateOffline(Email, Code, ServerResponse, ref status);
            }

            if (!result)
            {
                ShowError(string.Format(Properties.Resources.ErrorActivation,
                                        (int)License.LastError,
                                        License.GetLastErrorDescription(),
                                        status.FriendlyName(),
                                        License.DeviceId,
                                        Environment.MachineName,
                                        Environment.UserName));
                return false;
            }

            // Success only: opens the thank-you page matching community or full activation,
            // records Activated, then closes the window.
            OpenLink(ActivateCommunity ? ThankYouTrialLink : ThankYouActivationLink);
            RegistrationState = RegistrationState.Activated;
            Close();
            return result;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLink(ActivationHelpLink);
        }

        /// <summary>
        /// Builds the request certificate only when none exists, so repeat visits reuse the same
        /// code, and returns false only when generation fails. Copying to the clipboard runs every
        /// time; a clipboard failure is reported but still returns true.
        /// </summary>
        private bool GenerateRequestCode()
        {
            if (string.IsNullOrEmpty(RequestCode))
            {
                var certificate = string.Empty;
                if (!License.GetOfflineActivationCertificate(Email, Code, ref certificate))
                {
                    MessageBox.Show(this, $"Error generating certificate: {License.GetLastErrorDescription()} ", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                RequestCode = certificate;
                OnNotifyPropertyChanged(nameof(RequestCode));
            }

            try
            {
                Clipboard.SetText(RequestCode);
            }
            catch(Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return true;
        }

        private void RegisterPage_Selected(object sender, WizardSelectedPageChangeEventArgs e)
        {
            // Community activation is forced online whenever this page opens.
            if (ActivateCommunity)
            {
                OnlineActivation = true;
            }

            // The flag is set before the task starts, so a second visit never starts another
            // check, even while the first one is still running.
            if (!s_connectionChecked)
            { 
                s_connectionChecked = true;
                // Runs the connection test off the UI thread; the continuation reads
                // OnlineActivation at completion time and marshals the warning back through the
                // Dispatcher, because the owned MessageBox must run on the UI thread.
                Task.Factory.StartNew(() => { return License.TestConnection(); })
                    .ContinueWith((Task<bool> t) => 
                    {
                        if (!t.Result && OnlineActivation)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(this, Properties.Resources.ErrorNoInternetAccess, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }));
                        }
                    });
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Blocks until dismissed. The copy button sets Cancel so the dialog stays open after
        /// copying, and only OK closes it; with AllowDialogCancellation off, the dialog cannot be
        /// dismissed by cancelling.
        /// </summary>
        private void ShowError(string text)
        {
            using (var td = new TaskDialog
            {
                WindowTitle = "UiPath Studio",
                MainIcon = TaskDialogIcon.Error,
                AllowDialogCancellation = false,
                EnableHyperlinks = true
            })
            {
                td.ButtonClicked += (sender, e) =>
                    {
                        // Buttons are matched by their text, so this string must stay equal to the
                        // one given to the custom button below.
                        if ("Copy to clipboard".Equals(e.Item.Text))
                        {
                            try
                            {
                                Clipboard.SetText(text);
                            }
                            catch (Exception exception)
                            {
                                MessageBox.Show(this, exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }

                            e.Cancel = true;
                        }
                    };

                td.MainInstruction = "Activation Error";
                td.Content = text;

                td.Buttons.Add(new TaskDialogButton(ButtonType.Custom) { Text = "Copy to clipboard" });
                td.Buttons.Add(new TaskDialogButton(ButtonType.Ok) { Default = true });

                td.ShowDialog(this);
            }
        }

        /// <summary>
        /// UseShellExecute hands the text to the shell, which opens a web address in the default
        /// browser; disposing the Process object does not close that browser.
        /// </summary>
        private static void OpenLink(string link)
        {
            using (var process = new System.Diagnostics.Process())
            {
                process.StartInfo = new ProcessStartInfo {
                    UseShellExecute = true,
                    FileName = link
                };
                process.Start();
            }
        }

        private void ManualActivationStep1Page_Selected(object sender, WizardSelectedPageChangeEventArgs e)
        {
            GenerateRequestCode();
        }

        private void RequestCodeTextBox_GotFocus(object sender, EventArgs e)
        {
            // Selects the whole code on focus unless it is already fully selected, which makes
            // manual copying easier.
            if (RequestCodeTextBox.SelectedText != RequestCode)
            {
                RequestCodeTextBox.SelectAll();
            }
        }

        /// <summary>
        /// Enter on this page runs the same validation as the page's activate action.
        /// </summary>
        private void RegisterPage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AutoValidateAndActivate();
            }
        }

        /// <summary>
        /// Enter on this page runs the same check as its activate action, requiring a pasted
        /// response.
        /// </summary>
        private void ManualActivationStep3Page_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ManualValidateAndActivate();
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each command is created on first read and then cached; only AcquireLicenseCommand has a
        /// condition, which reads CanAcquireLicense.
        /// </summary>
        private ICommand _registerLicenseCommand;
        public ICommand RegisterLicenseCommand
        {
            get
            {
                return _registerLicenseCommand ?? (_registerLicenseCommand = new RelayCommand(param => Register_Execute(), param => true));
            }
        }

        private ICommand _registerTrialCommand;
        public ICommand RegisterTrialCommand
        {
            get
            {
                return _registerTrialCommand ?? (_registerTrialCommand = new RelayCommand(param => Register_Execute(true), param => true));
            }
        }

        private ICommand _renewCommunityCommand;
        public ICommand RenewCommunityCommand
        {
            get
            {
                return _renewCommunityCommand ?? (_renewCommunityCommand = new RelayCommand(param => RequestTrialExtension_Execute(RenewCommunityLink), param => true));
            }
        }

        private ICommand _continueCommand;
        public ICommand ContinueCommand
        {
            get
            {
                return _continueCommand ?? (_continueCommand = new RelayCommand(param => Close(), param => true));
            }
        }

        private ICommand _requestTrialExtensionCommand;
        public ICommand RequestTrialExtensionCommand
        {
            get
            {
                return _requestTrialExtensionCommand ?? (_requestTrialExtensionCommand = new RelayCommand(param => RequestTrialExtension_Execute(RequestTrialExtensionLink), param => true));
            }
        }

        private ICommand _renewLicenseCommand;
        public ICommand RenewLicenseCommand
        {
            get
            {
                return _renewLicenseCommand ?? (_renewLicenseCommand = new RelayCommand(param => OpenLink(ContactUsLink), param => true));
            }
        }

        private ICommand _purchaseLicenseCommand;
        public ICommand PurchaseLicenseCommand
        {
            get
            {
                return _purchaseLicenseCommand ?? (_purchaseLicenseCommand = new RelayCommand(param => OpenLink(ContactUsLink), param => true));
            }
        }

        private ICommand _acquireLicenseCommand;
        public ICommand AcquireLicenseCommand
        {
            get
            {
                return _acquireLicenseCommand ?? (_acquireLicenseCommand = new RelayCommand(param => AcquireOrchestratorLicense(), param => CanAcquireLicense));
            }
        }

        public bool CanAcquireLicense { get; private set; }

        private ICommand _openLinkCommand;
        public ICommand OpenLinkCommand
        {
            get
            {
                // The command parameter is used as the link; a parameter that is not a string is
                // passed on as null.
                return _openLinkCommand ?? (_openLinkCommand = new RelayCommand(param => OpenLink(param as string), param => true));
            }
        }

        /// <summary>
        /// Clears any earlier email and key, records whether this is a community registration, and
        /// moves the wizard one page on.
        /// </summary>
        public void Register_Execute(bool trial = false)
        {
            Email = "";
            Code = "";
            ActivateCommunity = trial;
            WelcomeWizard.GoToNextPage();
        }

        /// <summary>
        /// Opens the given page in the browser, then continues into community registration in this
        /// dialog.
        /// </summary>
        public void RequestTrialExtension_Execute(string url)
        {
            OpenLink(url);
            Register_Execute(true);
        }
        
        /// <summary>
        /// Unlike Activate, success here is judged by IsLicensed after the call, not by a return
        /// value; with no service the check is false and the error is shown. Exceptions are traced
        /// and shown, and the dialog stays open.
        /// </summary>
        private void AcquireOrchestratorLicense()
        {
            try
            {
                _orchestratorLicensingService?.AcquireLicense();

                if (_orchestratorLicensingService?.IsLicensed ?? false)
                {
                    Close();
                }
                else
                {
                    MessageBox.Show(this, Properties.Resources.AcquireLicenseErrorMessage, Properties.Resources.AcquireLicenseErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }                            
            }
            catch (Exception ex)
            {
                Trace.TraceError($"AcquireOrchestratorLicense error: {ex}");
                MessageBox.Show(this, Properties.Resources.AcquireLicenseErrorMessage + " " + ex.Message, Properties.Resources.AcquireLicenseErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}

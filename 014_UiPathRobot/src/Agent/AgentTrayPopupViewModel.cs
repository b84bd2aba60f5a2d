/*
 * Backs the tray popup. It keeps one list of rows built from the jobs that are running now and
 * from the processes published to this robot. It also exposes commands for settings, credentials,
 * logs, help, exit and the per-row run or stop action. RefreshAvailableProcesses rebuilds the list
 * when the popup is shown, when the service state changes, when the broker client reports a
 * refresh or a finished job, and after a job is started. Broker calls run on the thread pool, and
 * only the rebuild of the bound collection is sent to the UI dispatcher. The published list is
 * cached and fetched again only on request, while running jobs are fetched on every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UiPath.Configuration;
using UiPath.Models;
using UiPath.Models.Service;
using UiPath.Robot.Properties;
using UiPath.Service.Utils;
using UiPath.Shared.Utilities;

namespace UiPath.Robot.Agent
{
    public class AgentTrayPopupViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared client taken from the service manager; the constructor hooks its completion and
        /// refresh events, which drive list rebuilds.
        /// </summary>
        private readonly BrokerClient _brokerClient;
        private readonly ServiceStateViewModel _serviceStateViewModel;
        /// <summary>
        /// Published processes sorted by name. It is null before the first fetch, and also when the
        /// broker returned null, which forces a fetch on the next rebuild whatever flag is passed.
        /// </summary>
        private List<PublishedProcess> _publishedProcesses;
        private readonly IDisplayMessage _displayMessage;

        /// <summary>
        /// Each command is created on its first get and reused afterwards, so every binding sees
        /// the same instance.
        /// </summary>
        private RelayAsyncCommand _refreshCommand;
        private RelayCommand _settingsCommand;
        private RelayCommand _storeCredentialCommand;
        private RelayCommand _openLogsCommand;
        private RelayCommand _helpCommand;
        private RelayCommand _exitCommand;
        private RelayAsyncCommand _processActionCommand;

        public AgentTrayPopupViewModel(ServiceInstanceManager serviceManager, IDisplayMessage displayMessage) : base(serviceManager)
        {
            _displayMessage = displayMessage;
            _brokerClient = serviceManager.Client;
            _brokerClient.OnCompleted += Client_OnCompleted;
            _brokerClient.OnRefreshNeeded += Client_OnRefreshNeeded;
            _serviceStateViewModel = new ServiceStateViewModel(serviceManager);
            AvailableProcesses = new ObservableCollection<AvailableProcessViewModel>();
        }

        public ServiceStateViewModel ServiceState
        {
            get { return _serviceStateViewModel; }
        }

        public ObservableCollection<AvailableProcessViewModel> AvailableProcesses { get; set; }

        /// <summary>
        /// Computed from the collection rather than stored, so the rebuild raises change
        /// notifications for this and HeaderListText once the list is refilled.
        /// </summary>
        public bool HasProcesses { get { return AvailableProcesses.Count > 0; } }

        public string HeaderListText { get { return HasProcesses ? "AVAILABLE PROCESSES" : "NO PROCESSES AVAILABLE"; } }

        /// <summary>
        /// An async void event handler; RefreshAvailableProcesses traps its own exceptions, so
        /// nothing escapes here. It reloads the published list as well.
        /// </summary>
        private async void Client_OnRefreshNeeded(object sender, System.EventArgs e)
        {
            await RefreshAvailableProcesses(true);
        }

        /// <summary>
        /// Only running jobs are refetched after a job ends, and the cached published list is kept.
        /// The error box comes after the rebuild, so the list already shows the finished job when
        /// the message appears.
        /// </summary>
        private async void Client_OnCompleted(string processName, System.Collections.Generic.IDictionary<string, object> output, Exception ex)
        {
            await RefreshAvailableProcesses(false);
            if (ex != null)
            {
                _displayMessage?.ShowError(string.Format(Resources.ExecutionError, processName, ex.Message), Resources.AgentTrayTitle);
            }
        }

        public RelayAsyncCommand RefreshCommand
        {
            get { return _refreshCommand ?? (_refreshCommand = new RelayAsyncCommand(_displayMessage, (param) => RefreshAvailableProcesses(true))); }
        }

        public RelayCommand SettingsCommand
        {
            get { return _settingsCommand ?? (_settingsCommand = new RelayCommand(_displayMessage, param => SettingsCommand_Executed())); }
        }

        /// <summary>
        /// Users holding the administrator role, or machines where the service isn't installed, get
        /// the settings dialog in this process. Everyone else gets a new elevated robot instance
        /// started with the admin-settings argument.
        /// </summary>
        private void SettingsCommand_Executed()
        {
            if(AppInstance.HasAdministratorRole(WindowsIdentity.GetCurrent()) || !ServiceFactory.IsServiceInstalled)
            {
                SettingsDialog.ShowSingle();
            }
            else
            {
                AppInstance.StartUiRobotAsAdministrator(AppInstance.RobotCommandArgument.AdminSettings);
            }
        }

        public RelayCommand StoreCredentialCommand
        {
            get { return _storeCredentialCommand ?? (_storeCredentialCommand = new RelayCommand(_displayMessage, param => StoreCredentialCommand_Executed())); }
        }

        /// <summary>
        /// The credential prompt runs on a worker thread so the tray stays responsive, and it is
        /// passed the current user's name. A null result (the prompt was dismissed) stores nothing.
        /// Otherwise the password is stored under the user name typed into the prompt.
        /// </summary>
        private void StoreCredentialCommand_Executed()
        {
            Task.Run(() =>
            {
                var user = new UserIdentity(Environment.UserName, Environment.UserDomainName);
                var credential = Settings.CredentialsHelper.RequestCredential(Resources.CredentialTitle, Resources.CredentialDescription, user.Name);
                if(credential == null)
                {
                    return;
                }

                user = new UserIdentity(credential.Username);
                user.SetPassword(credential.Password);
                UiPath.Service.Utils.CredentialsHelper.StorePlainCredential(user.Name, credential.Password);
            });
        }

        public RelayCommand OpenLogsCommand
        {
            get { return _openLogsCommand ?? (_openLogsCommand = new RelayCommand(_displayMessage, param => OpenLogsCommand_Executed())); }
        }

        /// <summary>
        /// The folder is created first so starting it never fails on a missing path;
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private void OpenLogsCommand_Executed()
        {
            Directory.CreateDirectory(UserConfiguration.LogsFolder);
            var process = new Process { StartInfo = { FileName = UserConfiguration.LogsFolder } };
            process.Start();
        }

        public RelayCommand HelpCommand
        {
            get { return _helpCommand ?? (_helpCommand = new RelayCommand(_displayMessage, param => HelpCommand_Executed())); }
        }

        /// <summary>
        /// Shell execution hands the help resource to the system's default handler. Disposing the
        /// Process object releases only the local handle and leaves the opened program running.
        /// </summary>
        private void HelpCommand_Executed()
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo { UseShellExecute = true, FileName = Resources.UrlHelpRobot };
                process.Start();
            }
        }

        public RelayCommand ExitCommand
        {
            get { return _exitCommand ?? (_exitCommand = new RelayCommand(_displayMessage, param => ExitCommand_Executed())); }
        }

        /// <summary>
        /// Only an explicit No cancels the exit. With no message service, the null-conditional call
        /// yields null rather than false, so the exit goes ahead without asking.
        /// </summary>
        private void ExitCommand_Executed()
        {
            if(_displayMessage?.ShowQuestion(Resources.CloseRobot) == false)
            {
                return;
            }

            Trace.WriteLine("UiPath Tray: Exit Command");
            AppInstance.SignalStop(AppInstance.TrayClientStop);
        }

        /// <summary>
        /// The parameter must be the AvailableProcess itself; null or any other type completes at
        /// once and does nothing. Running rows are cancelled, and other rows are started or
        /// installed.
        /// </summary>
        public RelayAsyncCommand ProcessActionCommand
        {
            get
            {
                return _processActionCommand ?? (_processActionCommand = new RelayAsyncCommand(_displayMessage, (param) =>
                {
                    AvailableProcess process = param as AvailableProcess;
                    if (process == null)
                    {
                        return Task.FromResult(0);
                    }

                    return process.IsRunning ? CancelJob(process) : RunPackage(process);
                }));
            }
        }

        /// <summary>
        /// The nested state view model is closed first, so both it and this one detach from the
        /// manager's state event.
        /// </summary>
        public override void OnClose()
        {
            _serviceStateViewModel.OnClose();
            base.OnClose();
        }

        /// <summary>
        /// Every change in service state also reloads the published list.
        /// </summary>
        protected override async void OnStateChanged(ServiceStateModel serviceStateModel)
        {
            await RefreshAvailableProcesses(true);
        }

        /// <summary>
        /// Hiding does nothing. Showing starts a full refresh on the thread pool and returns at
        /// once without waiting for it.
        /// </summary>
        public void OnShow(bool show)
        {
            if(!show)
            {
                return;
            }

            Task.Run(async () =>
            {
                await RefreshAvailableProcesses(true);
            });
        }

        private async Task RefreshAvailableProcesses(bool updatePublished)
        {
            try
            {
                // Published processes are fetched when the caller asks, or when nothing is cached
                // yet.
                if (_publishedProcesses == null || updatePublished)
                {
                    _publishedProcesses = await Task.Run(() => _brokerClient.GetAssociatedProcesses());
                    if (_publishedProcesses != null)
                    {
                        // A culture-aware name comparison, so the published rows appear in
                        // alphabetical order after the running ones.
                        _publishedProcesses.Sort((x, y) => x.ProcessName.CompareTo(y.ProcessName));
                    }
                }

                var runningJobs = await Task.Run(() => _brokerClient.GetRunningJobs());
                // The collection is bound to the UI, so it is cleared and refilled on the
                // dispatcher. Awaiting InvokeAsync means this method completes only after the
                // rebuild is done.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // first clear the processes
                    AvailableProcesses.Clear();
                    //add the running processes
                    if (runningJobs != null)
                    {
                        foreach (var job in runningJobs)
                        {
                            // Child workflows get no row; only top-level jobs are listed.
                            if (job.IsChildWorkflow) { continue; }

                            var runningProcess = AvailableProcessViewModel.FromJobModel(job);
                            // Jobs that can't be converted come back as null and are left out.
                            if (runningProcess != null)
                            {
                                AvailableProcesses.Add(runningProcess);
                            }
                        }
                    }
                    //add the published (not started processes)
                    if (_publishedProcesses != null)
                    {
                        foreach (var publishedProcess in _publishedProcesses)
                        {
                            // A published process gets no row when a row with the same name exists
                            // whose robot id matches its key, or when its key is null. For
                            // example, a keyless published "A" is hidden while any robot runs "A",
                            // but with key K it is hidden only while robot K runs it. The id is
                            // compared as the Guid's default lowercase hyphenated text, so a key
                            // written in another format never matches.
                            var process = AvailableProcesses.FirstOrDefault(
                                (test) =>
                                    (test.Process.RobotId.ToString() == publishedProcess.RobotKey ||
                                    publishedProcess.RobotKey == null) &&
                                    test.Process.ProcessName == publishedProcess.ProcessName);
                            if (process == null)
                            {
                                var newProcess = AvailableProcessViewModel.FromPublishedProcess(publishedProcess);
                                if (newProcess != null)
                                {
                                    AvailableProcesses.Add(newProcess);
                                }
                            }
                        }
                    }
                    OnPropertyChanged(nameof(HasProcesses));
                    OnPropertyChanged(nameof(HeaderListText));
                });

            }
            catch (Exception ex)
            {
                // Failures are only traced and not rethrown, so the async void callers never
                // observe an exception.
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Installed packages start a job from their package id and version, and the running rows
        /// are then refreshed. Uninstalled packages only get an install request, and no refresh is
        /// made here. Failures are traced and also shown to the user.
        /// </summary>
        private async Task RunPackage(AvailableProcess process)
        {
            try
            {
                await Task.Run(async () =>
                {
                    if (process.IsInstalled)
                    {
                        WorkflowFileInfo wf = new WorkflowFileInfo(process.PackageId, process.PackageVersion);
                        _brokerClient.StartJob(wf, process.ProcessName);
                        await RefreshAvailableProcesses(false);
                    }
                    else
                    {
                        _brokerClient.InstallPackage(process.PackageId, process.PackageVersion);
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to RunPackage, " + ex.ToString());
                _displayMessage?.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Confirmation comes first; with no message service the cancel goes ahead without asking.
        /// Failures while cancelling are only traced and never shown.
        /// </summary>
        private async Task CancelJob(AvailableProcess process)
        {
            if (_displayMessage?.ShowQuestion(string.Format(Resources.CancelJobQuestion, process.ProcessName)) == false)
            {
                return;
            }

            try
            {
                await Task.Run(() =>
                {
                    _brokerClient.CancelJob(process.RunningJobId);
                });
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to CancelJob, " + ex.ToString());
            }
        }
    }
}

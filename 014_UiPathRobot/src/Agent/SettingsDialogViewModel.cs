/*
 * Backs a settings dialog that connects the robot to a server or disconnects it through the broker
 * client, shows the stored robot key and server URL, and edits the tracing level. Construction
 * starts polling and loads the settings in the background, and each state change reloads them.
 * Connect and disconnect run off the UI thread under a busy marker, then force a state refresh.
 * The tracing level is written back only by SaveTracingLevel, and only after a user edit.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using UiPath.Models;
using UiPath.Models.Service.Impl;
using UiPath.Service.Utils;

namespace UiPath.Robot.Agent
{
    public class SettingsDialogViewModel : BaseViewModel
    {
        readonly BrokerClient _brokerClient;
        private readonly ServiceStateViewModel _serviceStateViewModel;
        private readonly IDisplayMessage _displayMessage;

        private LogLevel _tracingLevel = LogLevel.Information;
        private readonly BusyExecuteCommand _busyExecuteCmd = new BusyExecuteCommand();
        /// <summary>
        /// Set only by the TracingLevel setter; it keeps refreshes from overwriting the user's
        /// choice and gates SaveTracingLevel.
        /// </summary>
        private bool _tracingLevelChanged = false;

        private RelayAsyncCommand _connectCommand;
        private RelayAsyncCommand _disconnectCommand;
        private RelayCommand _closeCommand;

        public SettingsDialogViewModel(ServiceInstanceManager serviceManager, IDisplayMessage displayMessage) : base(serviceManager)
        {
            _displayMessage = displayMessage;
            _serviceStateViewModel = new ServiceStateViewModel(_serviceManager);
            _brokerClient = _serviceManager.Client;
            serviceManager.StartPolling();
            // Fire-and-forget, so the constructor returns with RobotKey and OrchestratorUrl still
            // null until the refresh posts values.
            Task.Run(async () => { await RefreshConnectionInfo(); });
        }

        public ServiceStateViewModel ServiceState => _serviceStateViewModel;

        public bool ConnectedToService => _serviceStateViewModel.IsServiceAvailable();

        /// <summary>
        /// Both flags need a reachable service and no command in progress; they differ only in the
        /// disconnected check, so at most one is true.
        /// </summary>
        public bool CanConnect => ConnectedToService && _serviceStateViewModel.IsDisconnectedState() && !_busyExecuteCmd.IsExecuting;

        public bool CanDisconnect => ConnectedToService && !_serviceStateViewModel.IsDisconnectedState() && !_busyExecuteCmd.IsExecuting;

        public string RobotKey { get; set; }

        public string OrchestratorUrl { get; set; }

        public LogLevel TracingLevel
        {
            get => _tracingLevel;

            set
            {
                _tracingLevel = value;
                _tracingLevelChanged = true;
            }
        }

        public RelayAsyncCommand ConnectCommand => _connectCommand ?? (_connectCommand = new RelayAsyncCommand(
            _displayMessage,
            param =>
            {
                return ConnectCommand_Executed();
            },
            (param) => CanConnect));

        private async Task ConnectCommand_Executed()
        {
            // The using disposes the token even if the broker call throws; ForceRefresh is then
            // skipped, and RelayAsyncCommand traces and shows the exception.
            using (var cur = _busyExecuteCmd.StartExecute())
            {
                await Task.Run(() =>
                {
                    _brokerClient.ConnectToServer(new ConnectionInfoLicenceKey(this.RobotKey,
                                                                               this.OrchestratorUrl));
                });

                if (_serviceManager != null)
                    _serviceManager.ForceRefresh();
            }
        }

        public RelayAsyncCommand DisconnectCommand => _disconnectCommand ?? (_disconnectCommand = new RelayAsyncCommand(
            _displayMessage,
            param =>
            {
                return DisconnectCommand_Executed();
            },
            (param) => CanDisconnect));

        private async Task DisconnectCommand_Executed()
        {
            using (var cur = _busyExecuteCmd.StartExecute())
            {
                await Task.Run(() =>
                {
                    _brokerClient.DisconnectFromServer();
                });

                if (_serviceManager != null)
                    _serviceManager.ForceRefresh();
            }
        }

        public RelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(
            _displayMessage,
            param => CloseCommand_Executed(param as Window)));

        private void CloseCommand_Executed(Window window)
        {
            // The parameter arrives as object, so a non-Window or null is ignored.
            if (window == null)
                return;
            window.Close();
        }

        public override void OnClose()
        {
            _serviceStateViewModel.OnClose();
            base.OnClose();
        }

        protected override async void OnStateChanged(ServiceStateModel serviceStateModel)
        {
            await RefreshConnectionInfo();            
        }

        private async Task RefreshConnectionInfo()
        {
            // The defaults stay empty if a read throws, and later reads are skipped: a failure on
            // ServerUrl keeps the robot key but leaves the URL and tracing level empty.
            var robotKey = string.Empty;
            var orchestratorUrl = string.Empty;
            var tracingLevel = string.Empty;
            try
            {
                await Task.Run(() =>
                {
                    robotKey = _brokerClient.GetSettingValue(SettingsName.RobotKey).ToString();
                    orchestratorUrl = _brokerClient.GetSettingValue(SettingsName.ServerUrl).ToString();
                    tracingLevel = _brokerClient.GetSettingValue(SettingsName.TracingLevel).ToString();
                });
            }
            catch (Exception e) { Trace.TraceError("Get settings from service failed, reason " + e.ToString()); }

            // The values are applied on the UI dispatcher, because the reads above ran on a pool
            // thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                RobotKey = robotKey;
                OrchestratorUrl = orchestratorUrl;

                OnPropertyChanged(nameof(ConnectedToService));
                OnPropertyChanged(nameof(RobotKey));
                OnPropertyChanged(nameof(OrchestratorUrl));

                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanDisconnect));

                // Update this only if it wasn't modified by user
                if(!_tracingLevelChanged && !string.IsNullOrEmpty(tracingLevel))
                {
                    // Writing the field directly skips the setter, so the changed flag stays
                    // false; a failed parse still resets the field to its default.
                    if(Enum.TryParse<LogLevel>(tracingLevel, out _tracingLevel))
                    {
                        OnPropertyChanged(nameof(TracingLevel));
                    }
                }
                // Makes the connect and disconnect commands re-query CanExecute, since their
                // CanExecuteChanged is tied to RequerySuggested.
                CommandManager.InvalidateRequerySuggested();
            });
        }

        public void SaveTracingLevel()
        {
            // Does nothing unless the user set TracingLevel, and a failed save is only traced.
            if (!_tracingLevelChanged)
                return;
            try
            {
                _brokerClient.SetSettingValue(SettingsName.TracingLevel, _tracingLevel.ToString());
            }
            catch (Exception e) { Trace.TraceError("Failed save tracing level, " + e.ToString()); }
        }
    }
}

/*
 * Turns the latest service state into what the tray displays: a status name and description, a
 * status icon key, the tray icon and the tooltip. UpdateInternalState maps the model to one of
 * three icon kinds plus texts, and the public properties only read those cached results. Initial
 * values come from the manager's stored model at construction. Later changes arrive through
 * OnStateChanged, which updates on the UI dispatcher and then notifies every derived property.
 */
using System;
using System.Windows;
using UiPath.Models.Service;
using UiPath.Models.Service.Models;
using UiPath.Service;

namespace UiPath.Robot.Agent
{
    public class ServiceStateViewModel : BaseViewModel
    {
        /// <summary>
        /// The three visual states shared by the status image and the tray icon.
        /// </summary>
        private enum IconType
        {
            Connected,
            Disconnected,
            Error
        }

        private ServiceStateModel _serviceStateModel;

        private IconType _iconType = IconType.Disconnected;
        private string _stateName = String.Empty;
        private string _stateDescription = String.Empty;

        public ServiceStateViewModel(ServiceInstanceManager serviceManager) : base(serviceManager)
        {
            _serviceStateModel = serviceManager.ServiceStateModel;
            UpdateInternalState();
        }

        protected override void OnStateChanged(ServiceStateModel serviceStateModel)
        {
            // Queued onto the dispatcher without waiting, so the polling thread isn't held up. The
            // model and texts are written only there, on the same thread that reads them for
            // bindings.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _serviceStateModel = serviceStateModel;
                UpdateInternalState();
                OnPropertyChanged(nameof(TrayIconSource));
                OnPropertyChanged(nameof(TrayToolTip));
                OnPropertyChanged(nameof(StateName));
                OnPropertyChanged(nameof(StateImageRes));
                OnPropertyChanged(nameof(StateDescription));
            });
        }

        /// <summary>
        /// An unreachable service is checked first. Examples: Connected, last attempt succeeded,
        /// licensed gives "Connected, licensed" with the connected icon. Connected with a failed
        /// last attempt gives "Connection Lost". Trying with success and DynamicProvision keeps the
        /// disconnected icon but shows the provisioning texts.
        /// </summary>
        private void UpdateInternalState()
        {
            if(!_serviceStateModel.ConnectedToService)
            {
                _iconType = IconType.Error;
                _stateName = "Error connecting to UIRobot service";
                // An error with a null or empty message falls back to the fixed text below.
                _stateDescription = _serviceStateModel.Error?.Message;
                if (String.IsNullOrEmpty(_stateDescription))
                {
                    _stateDescription = "Could not connect to UiPath Robot Service. Make sure the service is started!";
                }
                return;
            }

            switch (_serviceStateModel.StateService.ConnectionState)
            {
                case ConnectionState.Disconnected:
                    _iconType = IconType.Disconnected;
                    _stateName = "Disconnected";
                    _stateDescription = "Not connected to Orchestrator";
                    break;
                case ConnectionState.Connected:
                    if(_serviceStateModel.StateService.SucceededLastConnection)
                    {
                        _iconType = IconType.Connected;
                        _stateName = "Connected";
                        if(_serviceStateModel.StateService.HasLicense)
                        {
                            _stateName += ", licensed";
                        }
                        _stateDescription = "Connected to Orchestrator";
                    }
                    else
                    {
                        _iconType = IconType.Error;
                        _stateName = "Connection Lost";
                        _stateDescription = "The connection to the Orchestrator has been lost";
                    }
                    break;
                case ConnectionState.Trying:
                    if (_serviceStateModel.StateService.SucceededLastConnection)
                    {
                        _iconType = IconType.Disconnected;
                        _stateName = "Connecting";
                        _stateDescription = "Connecting";

                        // Only the texts depend on the connection type; the icon stays
                        // disconnected-style. Any other type keeps the generic "Connecting".
                        switch (_serviceStateModel.StateService.AvailableConnectionType)
                        {
                            case ConnectionType.StaticProvision:
                                _stateDescription = "Trying connect to the Orchestrator...";
                                break;
                            case ConnectionType.DynamicProvision:
                                _stateName = "Waiting provision robots";
                                _stateDescription = "Waiting provision robots in Orchestrator...";
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        _iconType = IconType.Error;
                        _stateName = "Error connecting";
                        _stateDescription = "Error connecting to the Orchestrator. Attempting to reconnect...";
                    }
                    break;
                // Any other connection state leaves the icon and texts from the previous update
                // unchanged.
                default:
                    break;
            }
        }

        public bool IsServiceAvailable() { return _serviceStateModel.ConnectedToService; }

        public bool IsDisconnectedState() { return _serviceStateModel.StateService.ConnectionState == ConnectionState.Disconnected; }

        public string StateName { get { return _stateName; } }

        public string StateDescription { get { return _stateDescription; } }

        public string StateImageRes
        {
            get
            {
                // Error, and any value not listed, maps to the error status icon.
                switch (_iconType)
                {
                    case IconType.Connected:
                        return "Status_Ok_Icon";
                    case IconType.Disconnected:
                        return "Status_Empty_Icon";
                    default:
                        return "Status_Error_Icon";
                }
            }
        }

        public Uri TrayIconSource
        {
            get
            {
                var fileName = _iconType == IconType.Connected ? @"UiPath_Connected.ico"
                    : _iconType == IconType.Disconnected ? @"UiPath_Default.ico" : @"UiPath_Error.ico";
                // The icon file name is resolved against a fixed pack base URI pointing into the
                // application's own resources.
                return new Uri(new Uri("pack://application:,,,/UiRobot;component/Agent/Images/"), fileName);
            }
        }

        public string TrayToolTip
        {
            get
            {
                // Gives the title and version on one line and the state name on the next. If the
                // version could not be read, that part is empty.
                return Robot.Properties.Resources.AgentAppTitle + " - " + _serviceManager.Version + "\n" + StateName;
            }
        }
    }
}

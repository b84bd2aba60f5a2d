/*
 * Base class for view models that react to service state. The constructor subscribes to the
 * manager's polling event and forwards each change to the abstract OnStateChanged, and OnClose
 * removes that subscription. Subclasses raise binding notifications through OnPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

namespace UiPath.Robot.Agent
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        protected readonly ServiceInstanceManager _serviceManager;

        public BaseViewModel(ServiceInstanceManager serviceManager)
        {
            _serviceManager = serviceManager;
            _serviceManager.Polling_StateChanged += Polling_StateChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName supplies the name of the calling property.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected abstract void OnStateChanged(ServiceStateModel serviceStateModel);

        /// <summary>
        /// Runs on the polling thread. Catching here keeps one view model's failure from stopping
        /// the event's later subscribers from being called.
        /// </summary>
        private void Polling_StateChanged(object sender, ServiceStateModel serviceStateModel)
        {
            try
            {
                OnStateChanged(serviceStateModel);
            }
            catch(Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public virtual void OnClose()
        {
            if (_serviceManager != null)
            {
                _serviceManager.Polling_StateChanged -= Polling_StateChanged;
            }
        }
    }
}

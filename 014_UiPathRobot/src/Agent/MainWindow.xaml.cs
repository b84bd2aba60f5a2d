/*
 * Hosts the tray agent's window over a service-state view model tied to the shared
 * ServiceInstanceManager. After construction, Initialize must run to claim the single-instance
 * slot, hook the stop signal, show the tray icon and window, and start service polling. The stop
 * handler performs close and shutdown on the UI dispatcher. Closing releases the view model, the
 * tray icon and the instance claim.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using UiPath.Shared.Utilities;
using UiPath.Models;

namespace UiPath.Robot.Agent
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ServiceStateViewModel _serviceStateViewModel;

        public MainWindow()
        {
            _serviceStateViewModel = new ServiceStateViewModel(ServiceInstanceManager.Instance);
            InitializeComponent();
        }

        public ServiceStateViewModel ServiceState => _serviceStateViewModel;

        public bool Initialize()
        {
            // Returns false before hooking anything when another tray client holds the instance,
            // so the caller can exit.
            if (!AppInstance.IsSingle(AppInstance.TrayClientStart))
            {
                return false;
            }

            AppInstance.StopEvent += (sender, args) =>
            {
                Trace.WriteLine("StopUiPathAgent was signaled");
                // HasRunningJobs reports false on any error, so a failed job query counts as no
                // running jobs.
                if (!UiPath.Models.ServiceFactory.IsServiceInstalled && !HasRunningJobs()) // no service and no running jobs make tray agent close local service before shutting down
                {
                    AppInstance.SignalStop(AppInstance.LocalServiceStop);
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Close();
                    Application.Current.Shutdown();
                });
            };

            AppInstance.MonitorStopSignal(AppInstance.TrayClientStop);
            this.NotifyIcon.Visibility = Visibility.Visible;
            this.Show();
            ServiceInstanceManager.Instance.StartPolling();

            return true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            _serviceStateViewModel?.OnClose();
            NotifyIcon.Dispose();
            AppInstance.ReleaseInstance();
            base.OnClosing(e);
        }

        private bool HasRunningJobs()
        {
            try
            {
                // A null list makes the lifted comparison false, so null also counts as no running
                // jobs.
                return ServiceInstanceManager.Instance.Client.GetRunningJobs()?.Count > 0;
            }
            catch (Exception e) { Trace.TraceError("HasRunningJobs error : " + e.ToString()); }
            return false;
        }
    }
}

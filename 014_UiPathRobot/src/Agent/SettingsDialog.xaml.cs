using System;
using System.ComponentModel;
using System.Windows;
using UiPath.Models;

namespace UiPath.Robot.Agent
{
    /// <summary>
    /// The robot's settings window: server address, robot key, tracing level; at most one is open.
    /// </summary>
    public partial class SettingsDialog : Window
    {
        private static SettingsDialog s_instance;
        private readonly SettingsDialogViewModel _viewModel;

        public SettingsDialog()
        {
            InitializeComponent();
            Title = Properties.Resources.AgentSettingsTitle;
            TracingLevelBox.ItemsSource = Enum.GetValues(typeof(LogLevel));
            _viewModel = new SettingsDialogViewModel(ServiceInstanceManager.Instance, new DisplayMessageImpl(this));
            DataContext = _viewModel;
        }

        /// <summary>
        /// Brings the open dialog to the front, or opens one and waits until it is closed.
        /// </summary>
        public static void ShowSingle()
        {
            if (s_instance != null)
            {
                s_instance.Activate();
                return;
            }

            s_instance = new SettingsDialog();
            try
            {
                s_instance.ShowDialog();
            }
            finally
            {
                s_instance = null;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            _viewModel.SaveTracingLevel();
            _viewModel.OnClose();
            base.OnClosing(e);
        }
    }
}

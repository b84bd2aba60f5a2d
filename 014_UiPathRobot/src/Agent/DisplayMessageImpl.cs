/*
 * Shows error boxes and yes/no questions owned by a window. Each call runs synchronously on the UI
 * dispatcher, so a caller on a worker thread blocks until the user closes the box and then gets
 * the answer back. The owner is fixed at construction and reused for every message.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace UiPath.Robot.Agent
{
    internal class DisplayMessageImpl : IDisplayMessage
    {
        private readonly Window _ownerWindow;

        public DisplayMessageImpl(Window ownerWindow)
        {
            _ownerWindow = ownerWindow;
            if (_ownerWindow == null)
            {
                Trace.TraceError("Invalid owner window to show messages!");

                // Create a dummy window to show the messages, in case no owner was specified!
                _ownerWindow = new Window
                {
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    WindowStyle = WindowStyle.None,
                    ShowInTaskbar = false
                };

                _ownerWindow.Show();
            }
        }

        public void ShowError(string message)
        {
            // The single-argument overload supplies the default error title.
            Show(message, Robot.Properties.Resources.AgentErrorTitle, MessageBoxImage.Error);
        }

        public void ShowError(string message, string title)
        {
            Show(message, title, MessageBoxImage.Error);
        }

        public bool ShowQuestion(string message)
        {
            return ShowQuestion(message, Robot.Properties.Resources.AgentTrayTitle);
        }

        public bool ShowQuestion(string message, string title)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The owner is activated before the box is shown, so the box opens over an active
                // window.
                _ownerWindow.Activate();
                // Only Yes returns true; any other result counts as a refusal.
                return MessageBox.Show(_ownerWindow, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            });
        }

        private void Show(string message, string title, MessageBoxImage image)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _ownerWindow.Activate();
                MessageBox.Show(_ownerWindow, message, title, MessageBoxButton.OK, image);
            });
        }
    }
}

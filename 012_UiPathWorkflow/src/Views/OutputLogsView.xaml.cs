/*
 * Hosts a log viewer: double-clicking an entry that has extra data opens a modal window with that
 * entry's details, and the Clear button empties the viewer.
 */
using System.Collections.Generic;
using System.Windows;

using Catel.MVVM.Views;

using Orc.Controls;

namespace UiPath.Workflow.Views
{
    /// <summary>
    /// Interaction logic for OutputLogsView.xaml
    /// </summary>
    public partial class OutputLogsView
    {
        /// <summary>
        /// Runs once for the type, before any instance, to register with Catel the view properties
        /// it should subscribe to.
        /// </summary>
        static OutputLogsView()
        {
            ViewExtensions.AutoDetectViewPropertiesToSubscribe(typeof(OutputLogsView));
        }

        public OutputLogsView()
        {
            InitializeComponent();
        }

        private void LogsViewerControl_LogEntryDoubleClick(object sender, LogEntryDoubleClickEventArgs e)
        {
            var logEntry = e.LogEntry;
            if (logEntry?.ExtraData == null)
            {
                return;
            }

            // Expects Data to be a Dictionary<string, object> with a "Details" key; the cast or
            // the lookup throws otherwise.
            var details = ((Dictionary<string, object>)logEntry.Data)["Details"].ToString();
            // Owned by the main window, so the modal dialog stays in front of it.
            new LogMessageWindow(details) { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        public void Clear()
        {
            LogsViewerControl.Clear();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            Clear();
        }
    }
}

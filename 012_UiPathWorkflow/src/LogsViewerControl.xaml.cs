/*
 * Provides a Catel user control that displays log entries, with display options and level toggles
 * exposed as dependency properties. Properties marked with ViewToViewModel are kept in sync both
 * ways with the view model, with the view's value prevailing. The static constructor registers
 * these properties for that mapping. Copy commands from the list or its context menu put a single
 * entry's text on the clipboard. Double-clicking an entry raises LogEntryDoubleClick, and Clear
 * forwards to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Catel.Logging;
using Catel.MVVM.Views;
using Catel.Windows;

using Orc.Controls;
using Orc.Controls.Logging;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for LogsViewerControl.xaml
    /// </summary>
    public partial class LogsViewerControl : Catel.Windows.Controls.UserControl
    {
        #region Properties

        /// <summary>
        /// Gets or sets whether the time stamp should be enabled.
        /// </summary>
        /// <remarks>This is a dependency property</remarks>
        public bool EnableTimestamp
        {
            // Defaults to true. Besides display, this flag decides whether copied text starts with
            // the entry's time.
            get { return (bool)GetValue(EnableTimestampProperty); }
            set { SetValue(EnableTimestampProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the icons should be visible or not.
        /// </summary>
        /// <remarks>This is a dependency property</remarks>
        public bool EnableIcons
        {
            // Defaults to true. It binds two-way by default but has no ViewToViewModel mapping.
            get { return (bool)GetValue(EnableIconsProperty); }
            set { SetValue(EnableIconsProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the text should be colored.
        /// </summary>
        /// <remarks>This is a dependency property</remarks>
        public bool EnableTextColoring
        {
            // Defaults to false, unlike the other display options. It binds two-way by default but
            // has no ViewToViewModel mapping.
            get { return (bool)GetValue(EnableTextColoringProperty); }
            set { SetValue(EnableTextColoringProperty, value); }
        }

        /// <summary>
        /// Gets or sets the log filter.
        /// </summary>
        [ViewToViewModel(MappingType = ViewToViewModelMappingType.TwoWayViewWins)]
        public string LogFilter
        {
            // Defaults to an empty string.
            get { return (string)GetValue(LogFilterProperty); }
            set { SetValue(LogFilterProperty, value); }
        }

        /// <summary>
        /// Gets or sets the type of the log listener.
        /// </summary>
        [ViewToViewModel(MappingType = ViewToViewModelMappingType.TwoWayViewWins)]
        public Type LogListenerType
        {
            // Defaults to typeof(LogViewerLogListener).
            get { return (Type)GetValue(LogListenerTypeProperty); }
            set { SetValue(LogListenerTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to ignore Catel logging.
        /// </summary>
        [ViewToViewModel(MappingType = ViewToViewModelMappingType.TwoWayViewWins)]
        public bool IgnoreCatelLogging
        {
            // Defaults to true.
            get { return (bool)GetValue(IgnoreCatelLoggingProperty); }
            set { SetValue(IgnoreCatelLoggingProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show debug entries.
        /// </summary>
        [ViewToViewModel(MappingType = ViewToViewModelMappingType.TwoWayViewWins)]
        public bool ShowDebug
        {
            // This level toggle and the three below it default to true, so every level is shown
            // until changed.
            get { return (bool)GetValue(ShowDebugProperty); }
            set { SetValue(ShowDebugProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show info entries.
        /// </summary>
        [ViewToViewModel(MappingType = ViewToViewModelMappingType.TwoWayViewWins)]
        public bool ShowInfo
        {
            get { return (bool)GetValue(ShowInfoProperty); }
            set { SetValue(ShowInfoProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show warning entries.
        /// </summary>
        [ViewToViewModel(MappingType = ViewToViewModelMappingType.TwoWayViewWins)]
        public bool ShowWarning
        {
            get { return (bool)GetValue(ShowWarningProperty); }
            set { SetValue(ShowWarningProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show error entries.
        /// </summary>
        [ViewToViewModel(MappingType = ViewToViewModelMappingType.TwoWayViewWins)]
        public bool ShowError
        {
            get { return (bool)GetValue(ShowErrorProperty); }
            set { SetValue(ShowErrorProperty, value); }
        }

        #endregion

        #region Dependency Properties

        /// <summary>EnableTimestampProperty.EnableTimestampProperty</summary>
        public static readonly DependencyProperty EnableTimestampProperty = DependencyProperty.Register(
            nameof(EnableTimestamp), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>EnableIconsProperty.EnableIconsProperty</summary>
        public static readonly DependencyProperty EnableIconsProperty = DependencyProperty.Register(
            nameof(EnableIcons), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>EnableTextColoringProperty.EnableTextColoringProperty</summary>
        public static readonly DependencyProperty EnableTextColoringProperty = DependencyProperty.Register(
            nameof(EnableTextColoring), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>LogFilterProperty.LogFilterProperty</summary>
        public static readonly DependencyProperty LogFilterProperty = DependencyProperty.Register(
            nameof(LogFilter), typeof(string), typeof(LogsViewerControl), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>LogListenerTypeProperty.LogListenerTypeProperty</summary>
        public static readonly DependencyProperty LogListenerTypeProperty = DependencyProperty.Register(
            nameof(LogListenerType), typeof(Type), typeof(LogsViewerControl), new FrameworkPropertyMetadata(typeof(LogViewerLogListener), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>IgnoreCatelLoggingProperty.IgnoreCatelLoggingProperty</summary>
        public static readonly DependencyProperty IgnoreCatelLoggingProperty = DependencyProperty.Register(
            nameof(IgnoreCatelLogging), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>ShowDebugProperty.ShowDebugProperty</summary>
        public static readonly DependencyProperty ShowDebugProperty = DependencyProperty.Register(
            nameof(ShowDebug), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>ShowInfoProperty.ShowInfoProperty</summary>
        public static readonly DependencyProperty ShowInfoProperty = DependencyProperty.Register(
            nameof(ShowInfo), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>ShowWarningProperty.ShowWarningProperty</summary>
        public static readonly DependencyProperty ShowWarningProperty = DependencyProperty.Register(
            nameof(ShowWarning), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>ShowErrorProperty.ShowErrorProperty</summary>
        public static readonly DependencyProperty ShowErrorProperty = DependencyProperty.Register(
            nameof(ShowError), typeof(bool), typeof(LogsViewerControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #endregion

        #region Events
        /// <summary>
        /// Raised only from OnItemPanelMouseDown, carrying the LogEntry of the double-clicked item.
        /// </summary>
        public event EventHandler<LogEntryDoubleClickEventArgs> LogEntryDoubleClick;
        #endregion

        #region Constructors
        static LogsViewerControl()
        {
            // Scans the type for ViewToViewModel attributes so that Catel subscribes to those
            // properties. The static constructor runs before any instance exists, so the mapping
            // is in place for the first control.
            ViewExtensions.AutoDetectViewPropertiesToSubscribe(typeof(LogsViewerControl));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogsViewerControl" /> class.
        /// </summary>
        public LogsViewerControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Expects the sender to be the ListBox itself.
        /// </summary>
        private void ListBoxCopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The result is null when nothing is selected or the selected item is not a LogEntry.
            // CopyLogEntryToClipboard ignores that case.
            var listBoxItem = (((ListBox)sender).SelectedItem as LogEntry);
            CopyLogEntryToClipboard(listBoxItem);
        }

        private void MenuItemCopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Uses the MenuItem's DataContext, which is expected to be the LogEntry the menu was
            // opened on.
            var contextMenu = ((MenuItem)sender).DataContext as LogEntry;
            CopyLogEntryToClipboard(contextMenu);
        }

        /// <summary>
        /// Returns without touching the clipboard when there is no entry.
        /// </summary>
        private void CopyLogEntryToClipboard(LogEntry logEntry)
        {
            if (logEntry is null)
            {
                return;
            }

            // With timestamps enabled the text is "<time> <message>", where the time uses the
            // current culture's default format. With timestamps disabled it is the message alone.
            Clipboard.SetText(EnableTimestamp
                ? logEntry.Time.ToString(System.Globalization.CultureInfo.CurrentCulture) + " " + logEntry.Message
                : logEntry.Message);
        }

        /// <summary>
        /// Always allows the copy. The case of no entry is handled by CopyLogEntryToClipboard
        /// instead.
        /// </summary>
        private void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Clears the Log of the current LogsViewer
        /// </summary>
        public void Clear()
        {
            // Does nothing when ViewModel is null or not a LogsViewerViewModel.
            var logsViewerViewModel = this.ViewModel as LogsViewerViewModel;
            logsViewerViewModel?.ClearEntries();
        }

        private void OnItemPanelMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reads the entry from the panel's DataContext, so this handler only acts on panels
            // generated for LogEntry items.
            var logEntry = (sender as Panel)?.DataContext as LogEntry;
            if (logEntry is not null)
            {
                // Only the second click of a double-click raises the event and marks it handled.
                // Single clicks pass on unhandled, for example to selection.
                if (e.ClickCount == 2)
                {
                    LogEntryDoubleClick?.Invoke(this, new LogEntryDoubleClickEventArgs(logEntry));
                    e.Handled = true;
                }
            }
        }

        #endregion
    }
}

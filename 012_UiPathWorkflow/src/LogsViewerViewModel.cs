using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Data;
using Catel;
using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using Orc.Controls.Logging;
using StringComparison = System.StringComparison;

namespace UiPath.Workflow
{
    using System.Linq;

    /// <summary>
    /// Shows log entries through a filtered CollectionViewSource. The per-level counts cover every
    /// entry held, not only the visible ones.
    /// </summary>
    public class LogsViewerViewModel : ViewModelBase
    {
        #region Fields
        private ObservableCollection<LogEntry> _logEntries = new ObservableCollection<LogEntry>();
        private ILogListener _logListener;
        private bool _hasInitializedFirstLogListener;
        private bool _isViewModelActive;
        private readonly ITypeFactory _typeFactory;
        private readonly IDispatcherService _dispatcherService;
        private readonly LogViewerLogListener _logViewerLogListener;
        private readonly CollectionViewSource _viewSource = new CollectionViewSource();
        #endregion

        #region Property registrations
        public static readonly PropertyData LogListenerTypeProperty = RegisterProperty("LogListenerType", typeof(Type), null,
            (sender, e) => ((LogsViewerViewModel)sender).OnLogListenerTypeChanged(), true, true, true);

        public static readonly PropertyData LogFilterProperty = RegisterProperty("LogFilter", typeof(string), null,
            (sender, e) => ((LogsViewerViewModel)sender).OnLogFilterChanged(), true, true, true);

        public static readonly PropertyData IgnoreCatelLoggingProperty = RegisterProperty("IgnoreCatelLogging", typeof(bool), null,
            (sender, e) => ((LogsViewerViewModel)sender).OnIgnoreCatelLoggingChanged(), true, true, true);

        public static readonly PropertyData ShowDebugProperty = RegisterProperty("ShowDebug", typeof(bool), null,
            (sender, e) => ((LogsViewerViewModel)sender).OnShowDebugChanged(), true, true, true);

        public static readonly PropertyData ShowInfoProperty = RegisterProperty("ShowInfo", typeof(bool), null,
            (sender, e) => ((LogsViewerViewModel)sender).OnShowInfoChanged(), true, true, true);

        public static readonly PropertyData ShowWarningProperty = RegisterProperty("ShowWarning", typeof(bool), null,
            (sender, e) => ((LogsViewerViewModel)sender).OnShowWarningChanged(), true, true, true);

        public static readonly PropertyData ShowErrorProperty = RegisterProperty("ShowError", typeof(bool), null,
            (sender, e) => ((LogsViewerViewModel)sender).OnShowErrorChanged(), true, true, true);

        public static readonly PropertyData DebugEntriesCountProperty = RegisterProperty("DebugEntriesCount", typeof(int), null, null, true, true, true);

        public static readonly PropertyData InfoEntriesCountProperty = RegisterProperty("InfoEntriesCount", typeof(int), null, null, true, true, true);

        public static readonly PropertyData WarningEntriesCountProperty = RegisterProperty("WarningEntriesCount", typeof(int), null, null, true, true, true);

        public static readonly PropertyData ErrorEntriesCountProperty = RegisterProperty("ErrorEntriesCount", typeof(int), null, null, true, true, true);
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LogsViewerViewModel"/> class.
        /// </summary>
        /// <param name="typeFactory">The type factory.</param>
        /// <param name="dispatcherService">The dispatcher service.</param>
        /// <param name="logViewerLogListener">The log viewer log listener.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="typeFactory"/> is <c>null</c>.</exception>
        public LogsViewerViewModel(ITypeFactory typeFactory, IDispatcherService dispatcherService, LogViewerLogListener logViewerLogListener)
        {
            Argument.IsNotNull(() => typeFactory);
            Argument.IsNotNull(() => dispatcherService);
            Argument.IsNotNull(() => logViewerLogListener);

            _typeFactory = typeFactory;
            _dispatcherService = dispatcherService;
            _logViewerLogListener = logViewerLogListener;

            _viewSource.Source = _logEntries;
            _viewSource.Filter += ViewSource_Filter;
            // This assignment runs OnLogListenerTypeChanged while the view model is not yet
            // active, so nothing subscribes yet. It only marks the first initialisation, so the
            // later subscription keeps its entries.
            LogListenerType = typeof (LogViewerLogListener);
            // Each flag change refreshes the view. All four start true, so every level is shown.
            ShowDebug = true;
            ShowInfo = true;
            ShowWarning = true;
            ShowError = true;
            ResetEntriesCount();
        }

        #region Properties
        /// <summary>
        /// Gets the log entries.
        /// </summary>
        /// <value>The log entries.</value>
        public ICollectionView LogEntries => _viewSource.View;

        /// <summary>
        /// Gets or sets the type of the log listener. Default value is <see cref="LogViewerLogListener"/>.
        /// </summary>
        /// <value>The type of the log listener.</value>
        public Type LogListenerType
        {
            get { return GetValue<Type>(LogListenerTypeProperty); }
            set { SetValue(LogListenerTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the log filter.
        /// </summary>
        /// <value>The log filter.</value>
        /// <remarks>
        /// This is the text that the log entries look for.
        /// </remarks>
        public string LogFilter
        {
            get { return GetValue<string>(LogFilterProperty); }
            set { SetValue(LogFilterProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to ignore entries logged by Catel itself.
        /// </summary>
        /// <value><c>true</c> if [ignore catel logging]; otherwise, <c>false</c>.</value>
        public bool IgnoreCatelLogging
        {
            get { return GetValue<bool>(IgnoreCatelLoggingProperty); }
            set { SetValue(IgnoreCatelLoggingProperty, value); }
        }

        /// <summary>
        /// Indicates whether debug entries will be displayed.
        /// </summary>
        public bool ShowDebug
        {
            get { return GetValue<bool>(ShowDebugProperty); }
            set { SetValue(ShowDebugProperty, value); }
        }

        /// <summary>
        /// Indicates whether info entries will be displayed.
        /// </summary>
        public bool ShowInfo
        {
            get { return GetValue<bool>(ShowInfoProperty); }
            set { SetValue(ShowInfoProperty, value); }
        }

        /// <summary>
        /// Indicates whether warning entries will be displayed.
        /// </summary>
        public bool ShowWarning
        {
            get { return GetValue<bool>(ShowWarningProperty); }
            set { SetValue(ShowWarningProperty, value); }
        }

        /// <summary>
        /// Indicates whether error entries will be displayed.
        /// </summary>
        public bool ShowError
        {
            get { return GetValue<bool>(ShowErrorProperty); }
            set { SetValue(ShowErrorProperty, value); }
        }

        /// <summary>
        /// The number of debug entries.
        /// </summary>
        public int DebugEntriesCount
        {
            get { return GetValue<int>(DebugEntriesCountProperty); }
            private set { SetValue(DebugEntriesCountProperty, value); }
        }

        /// <summary>
        /// The number of info entries.
        /// </summary>
        public int InfoEntriesCount
        {
            get { return GetValue<int>(InfoEntriesCountProperty); }
            private set { SetValue(InfoEntriesCountProperty, value); }
        }

        /// <summary>
        /// The number of warning entries.
        /// </summary>
        public int WarningEntriesCount
        {
            get { return GetValue<int>(WarningEntriesCountProperty); }
            private set { SetValue(WarningEntriesCountProperty, value); }
        }

        /// <summary>
        /// The number of error entries.
        /// </summary>
        public int ErrorEntriesCount
        {
            get { return GetValue<int>(ErrorEntriesCountProperty); }
            private set { SetValue(ErrorEntriesCountProperty, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs on the dispatcher thread because the collection is bound through the view. Counts
        /// are reset in the same call so they match the empty list.
        /// </summary>
        public void ClearEntries()
        {
            _dispatcherService.InvokeIfRequired(() =>
            {
                _logEntries.Clear();
                ResetEntriesCount();
                LogEntries.Refresh();
            });
        }

        private void ResetEntriesCount()
        {
            DebugEntriesCount = 0;
            InfoEntriesCount = 0;
            WarningEntriesCount = 0;
            ErrorEntriesCount = 0;
        }

        /// <summary>
        /// Called when the view model should initialize itself.
        /// <para />
        /// Differs from the Opened event by firing before the Opening event to assure that validation is not
        /// re-executed.
        /// </summary>
        /// <returns>
        /// Task that captures the asynchronous operation.
        /// </returns>
        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Must be set before SubscribeLogListener, which returns early while the view model is
            // inactive.
            _isViewModelActive = true;

            SubscribeLogListener();
        }

        /// <summary>
        /// Called when the view model is requested to close.
        /// <para />
        /// Differs from the Closed event by firing before the Closing event to assure that validation is not
        /// re-executed.
        /// </summary>
        /// <returns>
        /// Task that captures the asynchronous operation.
        /// </returns>
        protected override async Task CloseAsync()
        {
            // Unsubscribing first means a LogListenerType change after close subscribes nothing
            // until the view model is initialised again.
            UnsubscribeLogListener();

            _isViewModelActive = false;

            await base.CloseAsync();
        }

        private void OnIgnoreCatelLoggingChanged()
        {
            if (_logListener != null)
            {
                _logListener.IgnoreCatelLogging = IgnoreCatelLogging;
            }
        }

        private void OnLogListenerTypeChanged()
        {
            UnsubscribeLogListener();

            // The change raised from the constructor keeps the entries. Every later change drops
            // the entries collected by the previous listener.
            if (_hasInitializedFirstLogListener)
            {
                //Clear the entries if it's not the first log listener init
                ClearEntries();
            }
            _hasInitializedFirstLogListener = true;

            SubscribeLogListener();
        }

        private void SubscribeLogListener()
        {
            if (!_isViewModelActive)
            {
                return;
            }

            var logListenerType = LogListenerType;
            if (logListenerType == null)
            {
                return;
            }

            // The injected LogViewerLogListener keeps a history. Its past entries seed a fresh
            // collection and the counts are rebuilt from them. It is never added to or removed
            // from LogManager here.
            if (logListenerType == typeof (LogViewerLogListener))
            {
                var logEntries = _logViewerLogListener.GetLogEntries();

                _logListener = _logViewerLogListener;

                // The collection is replaced rather than appended to. Later adds and ClearEntries
                // act on this new instance.
                _logEntries = new ObservableCollection<LogEntry>(logEntries);
                _viewSource.Source = _logEntries;

                // Counts are reset before recounting because UpdateEntriesCount adds to the
                // current values. For example, a history of 3 Info and 1 Error entries yields
                // InfoEntriesCount 3 and ErrorEntriesCount 1.
                _dispatcherService.InvokeIfRequired(() =>
                {
                    ResetEntriesCount();
                    UpdateEntriesCount(logEntries);
                    LogEntries.Refresh();
                });
            }
            else
            {
                // If the created object is not an ILogListener, _logListener stays null and no
                // messages arrive.
                _logListener = _typeFactory.CreateInstance(logListenerType) as ILogListener;

                if (_logListener != null)
                {
                    LogManager.AddListener(_logListener);
                }
            }

            if (_logListener != null)
            {
                // Copies the current setting so it carries over when the listener type is
                // switched.
                _logListener.IgnoreCatelLogging = IgnoreCatelLogging;

                _logListener.LogMessage += OnLogMessage;
            }
        }

        private void UnsubscribeLogListener()
        {
            if (_logListener == null)
            {
                return;
            }

            // Only listeners created by SubscribeLogListener are removed from LogManager.
            if (!(_logListener is LogViewerLogListener)) //We'd like to hold on to that listener
            {
                LogManager.RemoveListener(_logListener);
            }

            _logListener.LogMessage -= OnLogMessage;

            _logListener = null;
        }

        /// <summary>
        /// Each level flag re-runs ViewSource_Filter over every entry.
        /// </summary>
        private void OnShowDebugChanged()
        {
            LogEntries.Refresh();
        }

        private void OnShowInfoChanged()
        {
            LogEntries.Refresh();
        }

        private void OnShowWarningChanged()
        {
            LogEntries.Refresh();
        }

        private void OnShowErrorChanged()
        {
            LogEntries.Refresh();
        }

        private void OnLogFilterChanged()
        {
            LogEntries.Refresh();
        }

        /// <summary>
        /// Items that are not a LogEntry are always hidden.
        /// </summary>
        private void ViewSource_Filter(object sender, FilterEventArgs e)
        {
            var logEntry = e.Item as LogEntry;
            if (logEntry != null)
            {
                e.Accepted = IsValidLogEntry(logEntry);
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="LogEntry"/> is valid and should be logged.
        /// </summary>
        /// <param name="logEntry">The <see cref="LogEntry"/>.</param>
        /// <returns><c>true</c> if the log entry is valid; otherwise <c>false</c>.</returns>
        public bool IsValidLogEntry(LogEntry logEntry)
        {
            // The text filter and the level flag must both pass for an entry to be shown.
            if (!MatchesCurrentFilter(logEntry))
            {
                return false;
            }

            if (!IsAcceptable(logEntry.LogEvent))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A level other than the four listed is rejected, so such entries never show even with all
        /// flags on.
        /// </summary>
        private bool IsAcceptable(LogEvent logEvent)
        {
            switch (logEvent)
            {
                case LogEvent.Debug:
                    return ShowDebug;

                case LogEvent.Info:
                    return ShowInfo;

                case LogEvent.Warning:
                    return ShowWarning;

                case LogEvent.Error:
                    return ShowError;
            }
            return false;
        }

        /// <summary>
        /// Counts ignore the text filter and the level flags, so hidden entries are still counted.
        /// Levels other than the four listed are counted nowhere.
        /// </summary>
        private void UpdateEntriesCount(LogEntry logEvent)
        {
            switch (logEvent.LogEvent)
            {
                case LogEvent.Debug:
                    DebugEntriesCount += 1;
                    break;

                case LogEvent.Info:
                    InfoEntriesCount += 1;
                    break;

                case LogEvent.Warning:
                    WarningEntriesCount += 1;
                    break;

                case LogEvent.Error:
                    ErrorEntriesCount += 1;
                    break;
            }
        }

        /// <summary>
        /// Adds to the existing counts, so callers reset first when rebuilding. The sequence is
        /// enumerated once per level.
        /// </summary>
        private void UpdateEntriesCount(IEnumerable<LogEntry> logEvents)
        {
            DebugEntriesCount += logEvents.Count(e => e.LogEvent == LogEvent.Debug);
            InfoEntriesCount += logEvents.Count(e => e.LogEvent == LogEvent.Info);
            WarningEntriesCount += logEvents.Count(e => e.LogEvent == LogEvent.Warning);
            ErrorEntriesCount += logEvents.Count(e => e.LogEvent == LogEvent.Error);
        }

        /// <summary>
        /// A null or empty filter accepts everything. Otherwise the match is a case-insensitive
        /// ordinal substring of Message, so "err" matches "Error loading file".
        /// </summary>
        private bool MatchesCurrentFilter(LogEntry logEntry)
        {
            if (string.IsNullOrEmpty(LogFilter))
            {
                return true;
            }

            if (logEntry.Message.IndexOf(LogFilter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// LogMessage may be raised off the UI thread, so the add is marshalled. The count is
        /// updated in the same call so the list and counts stay in step.
        /// </summary>
        private void AddLogEntry(LogEntry entry)
        {
            _dispatcherService.InvokeIfRequired(() =>
            {
                _logEntries.Add(entry);
                UpdateEntriesCount(entry);
            });
        }

        private void OnLogMessage(object sender, LogMessageEventArgs e)
        {
            var entry = new LogEntry(e);
            AddLogEntry(entry);
        }
        #endregion
    }
}

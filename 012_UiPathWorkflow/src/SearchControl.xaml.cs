/*
 * A search box that waits for typing to pause. Each text change restarts a one-second, one-shot
 * timer. When the timer fires, or when Enter is pressed, Search raises the bubbling StartSearch
 * event with the trimmed text, or ClearSearch if the text is blank. The timer fires on a
 * thread-pool thread, so both events are marshalled with Execute.OnUIThread before RaiseEvent. The
 * SearchText setter also notifies bindings and updates IsCloseButtonVisible.
 */
using Caliburn.Micro;
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for SearchControl.xaml
    /// </summary>
    public sealed partial class SearchControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// A System.Timers.Timer, so its Elapsed handler runs on a thread-pool thread rather than
        /// the dispatcher thread.
        /// </summary>
        private Timer StartSearchTimer
        {
            get;
            set;
        }

        #region Properties
        private string _searchText = string.Empty;
        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                // Only real changes do anything. Clearing the text raises ClearSearch at once,
                // without waiting for the timer.
                if (_searchText != value)
                {
                    _searchText = value;
                    if (string.IsNullOrEmpty(_searchText))
                    {
                        RaiseClearSearchEvent();
                    }
                    // IsCloseButtonVisible is computed from SearchText, so it must be re-notified
                    // whenever the text changes.
                    NotifyOfPropertyChange("SearchText");
                    NotifyOfPropertyChange("IsCloseButtonVisible");
                }
            }
        }

        public bool IsCloseButtonVisible
        {
            get
            {
                // Whitespace-only text hides the close button, just as Search treats it as a
                // clear.
                return !string.IsNullOrWhiteSpace(SearchText);
            }
        }

        /// <summary>
        /// Defaults to "Search" when no hint is set.
        /// </summary>
        public static readonly DependencyProperty WatermarkHintProperty =
            DependencyProperty.Register("WatermarkHint", typeof(string), typeof(SearchControl), new PropertyMetadata("Search"));

        public string WatermarkHint
        {
            get { return (string)GetValue(WatermarkHintProperty); }
            set { SetValue(WatermarkHintProperty, value); }
        }
        #endregion

        #region Events
        /// <summary>
        /// Bubbling, so an ancestor element can handle it with AddHandler without subscribing to
        /// this control directly.
        /// </summary>
        public static readonly RoutedEvent StartSearchEvent =
            EventManager.RegisterRoutedEvent("StartSearch", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchControl));

        public static readonly RoutedEvent ClearSearchEvent =
            EventManager.RegisterRoutedEvent("ClearSearch", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchControl));

        public event RoutedEventHandler StartSearch
        {
            add
            {
                AddHandler(StartSearchEvent, value);
            }
            remove
            {
                RemoveHandler(StartSearchEvent, value);
            }
        }

        public event RoutedEventHandler ClearSearch
        {
            add
            {
                AddHandler(ClearSearchEvent, value);
            }
            remove
            {
                RemoveHandler(ClearSearchEvent, value);
            }
        }

        /// <summary>
        /// Subscriptions go straight to the inner text box, so handlers receive its sender and
        /// arguments, not this control.
        /// </summary>
        public event TextChangedEventHandler TextChanged
        {
            add
            {
                SearchTextBox.TextChanged += value;
            }
            remove
            {
                SearchTextBox.TextChanged -= value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyOfPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        public SearchControl()
        {
            InitializeComponent();

            //Search is started once user stops typing
            StartSearchTimer = new Timer(1000);
            // AutoReset false makes the timer fire once per Start. Without it, Search would repeat
            // every second.
            StartSearchTimer.AutoReset = false;
            StartSearchTimer.Elapsed += (s, ev) => Search();
        }

        public void FocusTextBox()
        {
            // Deferred to ApplicationIdle priority, so it runs after pending dispatcher work such
            // as layout.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => SearchTextBox.Focus()));
        }

        #region Event Handlers

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop followed by Start resets the countdown. For example, typing "abc" with 300 ms
            // gaps raises one search, one second after the "c".
            if (StartSearchTimer.Enabled)
            {
                StartSearchTimer.Stop();
            }

            StartSearchTimer.Start();
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Stopping the pending timer keeps a single Enter press from causing a second
                // search a moment later.
                if (StartSearchTimer.Enabled)
                {
                    StartSearchTimer.Stop();
                }
                Search();
                e.Handled = true;
            }
        }
        #endregion

        #region Methods
        private void Search()
        {
            // Whitespace-only text counts as empty and raises ClearSearch instead of StartSearch.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                RaiseStartSearchEvent();
            }
            else
            {
                RaiseClearSearchEvent();
            }
        }

        private void RaiseStartSearchEvent()
        {
            Execute.OnUIThread(() =>
            {
                // Handlers receive the text without leading or trailing spaces.
                RoutedEventArgs newEventArgs = new TextRoutedEventArgs(StartSearchEvent, SearchText.Trim());
                RaiseEvent(newEventArgs);
            });
        }

        private void RaiseClearSearchEvent()
        {
            Execute.OnUIThread(() =>
            {
                RoutedEventArgs newEventArgs = new RoutedEventArgs(ClearSearchEvent);
                RaiseEvent(newEventArgs);
            });
        }

        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // If the text was not empty, the setter already raises ClearSearch, so the call below
            // raises it a second time. If it was already empty, only the call below fires.
            SearchText = string.Empty;
            SearchTextBox.Focus();
            RaiseClearSearchEvent();
        }

        public void ClearSearchText()
        {
            // Raises ClearSearch only if the text was non-empty, through the setter.
            SearchText = string.Empty;
        }
        #endregion
    }

    /// <summary>
    /// Carries the search text with StartSearch. Only code in this assembly can change it after
    /// construction.
    /// </summary>
    public class TextRoutedEventArgs : RoutedEventArgs
    {
        public string Text
        {
            get;
            internal set;
        }

        public TextRoutedEventArgs(RoutedEvent routedEvent, string text) : base(routedEvent)
        {
            Text = text;
        }
    }
}

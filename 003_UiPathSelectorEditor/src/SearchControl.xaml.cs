/*
 * Code-behind for a search box that turns an Enter press into a call on commands bound by the
 * host. With text present, it builds FilterSettings from the text, SelectedFilterAttribute and a
 * scope chosen from CanSearchDescendands and SearchOnlyChildren, then runs StartSearchCommand.
 * Blank text on Enter, or the clear button, runs ClearSearchCommand instead. When the attribute
 * combo box's binding target updates, the selection falls back to the first item if the current
 * attribute is not among the items.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Catel.MVVM;
using Catel.MVVM.Views;
using Catel.Windows.Controls;
using UiPath.Core;
using UiPath.SelectorEditor.Models;
using Button = System.Windows.Controls.Button;
using TextBox = ActiproSoftware.Windows.Controls.Ribbon.Controls.TextBox;

namespace UiPath.SelectorEditor
{
    /// <summary>
    ///     Interaction logic for SearchControl.xaml
    /// </summary>
    public sealed partial class SearchControl
    {
        #region Constructors

        public SearchControl()
        {
            InitializeComponent();
        }
        #endregion Constructors

        #region Public members

        /// <summary>
        /// Defaults to "Search" when the host does not set a hint.
        /// </summary>
        public static readonly DependencyProperty WatermarkHintProperty = DependencyProperty.Register(
            nameof(WatermarkHint), typeof (string), typeof (SearchControl),
            new PropertyMetadata("Search"));

        public string WatermarkHint
        {
            get { return (string) GetValue(WatermarkHintProperty); }
            set { SetValue(WatermarkHintProperty, value); }
        }

        /// <summary>
        /// Has no default metadata, so it stays null until the host sets or binds it.
        /// </summary>
        public static readonly DependencyProperty FilterAttributesProperty =
            DependencyProperty.Register(nameof(FilterAttributes), typeof (List<string>),
                typeof (SearchControl));

        public List<string> FilterAttributes
        {
            get { return (List<string>) GetValue(FilterAttributesProperty); }
            set { SetValue(FilterAttributesProperty, value); }
        }

        /// <summary>
        /// Defaults to true, which allows descendant-wide searches unless the host turns them off.
        /// </summary>
        public static readonly DependencyProperty CanSearchDescendandsProperty =
            DependencyProperty.Register(nameof(CanSearchDescendands), typeof (bool), typeof (SearchControl),
                new PropertyMetadata(true));

        public bool CanSearchDescendands
        {
            get { return (bool) GetValue(CanSearchDescendandsProperty); }
            set { SetValue(CanSearchDescendandsProperty, value); }
        }

        /// <summary>
        /// Defaults to null. Every call site uses ?.Execute, so an unbound command makes the action
        /// do nothing instead of throwing.
        /// </summary>
        public static readonly DependencyProperty StartSearchCommandProperty =
            DependencyProperty.Register(
                "StartSearchCommand", typeof (ICommand), typeof (SearchControl),
                new UIPropertyMetadata(null));

        public ICommand StartSearchCommand
        {
            get { return (ICommand) GetValue(StartSearchCommandProperty); }
            set { SetValue(StartSearchCommandProperty, value); }
        }

        public static readonly DependencyProperty ClearSearchCommandProperty =
            DependencyProperty.Register(
                "ClearSearchCommand", typeof (ICommand), typeof (SearchControl),
                new UIPropertyMetadata(null));

        public ICommand ClearSearchCommand
        {
            get { return (ICommand) GetValue(ClearSearchCommandProperty); }
            set { SetValue(ClearSearchCommandProperty, value); }
        }

        /// <summary>
        /// These are plain CLR properties with no change notification. They are read only when
        /// Enter is pressed.
        /// </summary>
        public string SelectedFilterAttribute { get; set; }
        public bool SearchOnlyChildren { get; set; }

        /// <summary>
        /// The focus call is queued at ApplicationIdle priority, so it runs after higher-priority
        /// work already in the dispatcher queue, such as layout and rendering.
        /// </summary>
        public void FocusTextBox()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (System.Action) (() =>
            {
                SearchTextBox.Focus();
            }));
        }
        #endregion Public members

        #region Events handlers

        /// <summary>
        /// Every key except Return is ignored, so typing alone never starts a search.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            // Pressing Enter in an empty or whitespace-only box clears the current search rather
            // than searching for blank text.
            if (string.IsNullOrWhiteSpace(SearchTextBox.Text))
            {
                ClearSearchCommand?.Execute(null);
                return;
            }

            // When descendant search is turned off, ChildrenAndSelf is always used and
            // SearchOnlyChildren is ignored.
            var scope = FindScope.ChildrenAndSelf;
            if (CanSearchDescendands)
            {
                // With descendant search allowed, SearchOnlyChildren set to true gives
                // ChildrenAndSelf, and false gives DescendantsOrSelf.
                scope = SearchOnlyChildren ? FindScope.ChildrenAndSelf : FindScope.DescendantsOrSelf;
            }

            StartSearchCommand?.Execute(new FilterSettings(SearchTextBox.Text, SelectedFilterAttribute, scope));
        }

        /// <summary>
        /// Clears the text, puts focus back in the box, and runs the clear command even when no
        /// search was active.
        /// </summary>
        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Text = null;
            SearchTextBox.Focus();
            ClearSearchCommand?.Execute(null);
        }

        private void FilterAttributesComboBox_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (FilterAttributesComboBox.Items == null || FilterAttributesComboBox.Items.Count == 0)
            {
                return;
            }

            // A missing or stale selection is replaced by index 0, so a non-empty list always ends
            // with some item selected. An empty list is left alone by the check above.
            if (SelectedFilterAttribute == null || !FilterAttributesComboBox.Items.Contains(SelectedFilterAttribute))
            {
                FilterAttributesComboBox.SelectedIndex = 0;
            }
        }
        #endregion Events handlers

        /// <summary>
        /// Runs once for the type, before its first use. It asks Catel to detect which of this
        /// control's properties views should subscribe to.
        /// </summary>
        static SearchControl()
        {
            ViewExtensions.AutoDetectViewPropertiesToSubscribe(typeof (SearchControl));
        }
    }
}

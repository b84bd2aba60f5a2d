/*
 * Code-behind for a button whose context menu picks the UI framework strategy used for selectors.
 * SelectorStrategy reads and writes the process-wide Settings.UIStrategy directly, so a choice
 * made here reaches every other reader of that setting. The setter also raises PropertyChanged so
 * the menu's bindings refresh. SetStrategyCommand routes menu picks into that setter.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UiPath.Core;
using Catel.MVVM;
using UiPath.SelectorEditor.LocalizationResources;

namespace UiPath.SelectorEditor
{
    public partial class FrameworkButton : INotifyPropertyChanged
    {
        #region Properties

        public SelectorStrategy SelectorStrategy
        {
            get => Settings.UIStrategy;
            set
            {
                Settings.UIStrategy = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectorStrategy)));
            }
        }

        public Command<SelectorStrategy> SetStrategyCommand { get; }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructor

        public FrameworkButton()
        {
            // The command is created before InitializeComponent because the property raises no
            // change notification, so bindings made while the XAML loads must already find it.
            SetStrategyCommand = new Command<SelectorStrategy>(SetStrategy);
            InitializeComponent();
        }

        #endregion

        #region Helpers

        private void SetStrategy(SelectorStrategy strategy)
        {
            SelectorStrategy = strategy;
        }

        #endregion

        private void UiFrameworksButton_Click(object sender, RoutedEventArgs e)
        {
            // A left click opens the menu just below the button, rather than waiting for the usual
            // right click.
            UiFrameworksButton.ContextMenu.PlacementTarget = UiFrameworksButton;
            UiFrameworksButton.ContextMenu.Placement = PlacementMode.Bottom;
            UiFrameworksButton.ContextMenu.IsOpen = true;
        }
    }
}

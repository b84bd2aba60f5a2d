/*
 * Code-behind for the editor window, which takes its view model as DataContext and gets an
 * optional owner window. Buttons wired to Button_Click run their command and then close the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Interaction logic for SelectorEditor.xaml
    /// </summary>
    public partial class SelectorEditor
    {
        #region Constructors
        
        /// <summary>
        /// Creates a fresh view model with no owner window.
        /// </summary>
        public SelectorEditor()
            : this(new SelectorEditorViewModel(), null)
        {
        }

        public SelectorEditor(SelectorEditorViewModel viewModel, Window ownerWindow)
        {
            DataContext = viewModel;
            Owner = ownerWindow;
            InitializeComponent();
        }

        #endregion Constructors

        #region Events handlers

        /// <summary>
        /// The command runs with a null parameter, so any CommandParameter on the button is
        /// ignored. The window closes whether or not a command is set.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).Command?.Execute(null);
            e.Handled = true;
            Close();
        }

        #endregion

        #region Events handlers can only access the code-behind

        private void FocusSwitchButton_OnClick(object sender, RoutedEventArgs e)
        {
            SwitchEditorButton.Focus();
        }

        #endregion Events handlers can only access the code-behind
    }
}

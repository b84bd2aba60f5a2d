/*
 * Catel DataWindow in Custom mode whose only logic is closing from its Select and Cancel handlers.
 * Cancel closes without setting DialogResult, so a modal ShowDialog call returns false. Select
 * sets it to true first.
 */
using System.Windows;
using Catel.Windows;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Interaction logic for UiTreeView.xaml
    /// </summary>
    public partial class UiTreeView : DataWindow
    {
        #region Constructors
        
        public UiTreeView()
            : base(DataWindowMode.Custom)
        {
            InitializeComponent();
        }

        public UiTreeView(UiTreeViewModel viewModel)
            : base(viewModel, DataWindowMode.Custom)
        {
            InitializeComponent();
        }
        #endregion Constructors

        #region Events handlers can only access the code-behind

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// WPF allows setting DialogResult only on a window opened with ShowDialog; otherwise it
        /// throws InvalidOperationException.
        /// </summary>
        private void SelectButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        #endregion Events handlers can only access the code-behind
    }
}

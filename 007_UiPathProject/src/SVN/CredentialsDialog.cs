/*
 * A WPF dialog that collects a user name and password: OK or Return validate and close with a true
 * result, while Cancel or Escape close with a false result.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.Project.SVN
{
    /// <summary>
    /// Interaction logic for CredentialsDialog.xaml
    /// </summary>
    public partial class CredentialsDialog
    {
        /// <summary>
        /// Set only after validation succeeds, so both values stay null if the dialog is cancelled.
        /// </summary>
        public string User { get; private set; }
        public string Password { get; private set; }

        public CredentialsDialog()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ValidateAndClose();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Dialog_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    ValidateAndClose();
                    break;
                case Key.Escape:
                    DialogResult = false;
                    Close();
                    break;
            }
        }

        private void ValidateAndClose()
        {
            // A blank or whitespace-only user keeps the dialog open with an error, while an empty
            // password is accepted.
            if (string.IsNullOrWhiteSpace(UserTextBox.Text))
            {
                MessageBox.Show("Please specify user", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            User = UserTextBox.Text.Trim();
            // Both values are trimmed, so spaces typed around the password are dropped.
            Password = PasswordBox.Password.Trim();
            DialogResult = true;
            Close();
        }
    }
}

/*
 * Collects a repository address and optional credentials for a checkout. OK and the Return key run
 * ValidateAndClose, while Cancel and Escape close the dialog with a false result. ValidateAndClose
 * fills RepositoryUri and, when credentials are enabled, User and Password before closing with a
 * true result. Callers should read these properties only after a true DialogResult.
 */
namespace UiPath.Workflow
{
    using System;
    using System.ComponentModel;

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for CheckOutDialog.xaml
    /// </summary>
    public partial class CheckOutDialog : Window, INotifyPropertyChanged
    {

        #region Members

        /// <summary>
        /// Backing field for UseCredentials, false until the user or a binding changes it.
        /// </summary>
        private bool useCredentials;

        #endregion

        #region Public properties and fields
        /// <summary>
        /// Set as soon as the address parses. It can therefore hold a value even when a later
        /// credential check keeps the dialog open.
        /// </summary>
        public Uri RepositoryUri { get; private set;}

        /// <summary>
        /// User and Password are assigned only when UseCredentials is true and both inputs are
        /// non-blank. Otherwise they keep their previous value, null at first.
        /// </summary>
        public string User { get; private set; }
        public string Password { get; private set; }
        
        public bool UseCredentials
        {
            get
            {
                return useCredentials;
            }
            set
            {
                // Notifies only on a real change, so setting the same value again raises nothing.
                if (value != useCredentials)
                {
                    useCredentials = value;
                    NotifyOfPropertyChange("UseCredentials");
                }
            }
        }

        #endregion

        #region Constructors

        public CheckOutDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Event Handlers
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.ValidateAndClose();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Return behaves like OK and Escape like Cancel. Other keys are ignored.
        /// </summary>
        private void Dialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.ValidateAndClose();
            }
            else if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
                this.Close();
            }
        }

        private void ValidateAndClose()
        {
            var repoInput = this.RepositoryTextBox.Text;
            // A blank or whitespace-only address is rejected before any parsing is attempted.
            if (string.IsNullOrWhiteSpace(repoInput))
            {
                NativeMessageBox.ShowError(Properties.Resources.EmptyRepositoryWarning);
                return;
            }

            try
            {
                var builder = new UriBuilder(repoInput.Trim());
                this.RepositoryUri = builder.Uri;
            }
            catch (Exception ex)
            {
                NativeMessageBox.ShowError(ex.Message);
                return;
            }


            if (this.UseCredentials)
            {
                var user = this.UserTextBox.Text;
                var password = this.PasswordBox.Password;

                // Credential errors use the WPF MessageBox with a Hand icon rather than
                // NativeMessageBox.
                if (string.IsNullOrWhiteSpace(user))
                {
                    MessageBox.Show(Properties.Resources.EmptyUserWarning, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show(Properties.Resources.EmptyPasswordWarning, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                else
                {
                    // Both values are trimmed, so a password typed as " pw " is stored as "pw". A
                    // whitespace-only password was already rejected above.
                    this.User = user.Trim();
                    this.Password = password.Trim();
                }
            }
            this.DialogResult = true;
            this.Close();
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyOfPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

    }
}

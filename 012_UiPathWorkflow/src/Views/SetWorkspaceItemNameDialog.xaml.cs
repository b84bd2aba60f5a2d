/*
 * Dialog that either renames an existing workspace item or names a new folder, depending on the
 * rename flag, with the main window as owner. For a rename, a location of dir\Main.xaml gives
 * OldName and ItemName "Main" and ItemExtension ".xaml". A new folder starts as "New Folder".
 */
using System.IO;
using System.Windows;

namespace UiPath.Workflow.Views
{
    public partial class SetWorkspaceItemNameDialog
    {
        public string Location { get; private set; }

        public string OldName { get; set; }

        public string ItemName { get; set; }

        public bool RenameItem { get; private set; }

        public string ItemExtension { get; set; }

        public SetWorkspaceItemNameDialog(string location, bool rename = false)
        {
            Location = location;
            if (rename)
            {
                OldName = ItemName = Path.GetFileNameWithoutExtension(location);
                ItemExtension = Path.GetExtension(location);
                Title = "Rename Item";
            }
            else
            {
                ItemName = "New Folder";
                Title = "Create New Folder";
            }
            // Values are set before InitializeComponent loads the markup.
            RenameItem = rename;
            Owner = Application.Current.MainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// When the dialog loads, the name box gets focus with its text selected, so typing
        /// replaces it.
        /// </summary>
        private void WorkflowElementDialog_Loaded(object sender, RoutedEventArgs e)
        {
            ItemNameTextBox.Focus();
            ItemNameTextBox.SelectAll();
        }
    }
}

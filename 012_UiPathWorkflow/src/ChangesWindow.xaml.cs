/*
 * Shows pending source-control changes as a selectable list for either a check-in or an undo of
 * pending changes. The constructor wraps each change in a PendingChangeModel and pre-selects the
 * ones that also appear in the caller's selection. The OK handler closes the dialog with a true
 * result only when at least one change is selected and, for a check-in, a commit message has been
 * entered. After that, callers read GetSelectedChanges and CommitMessage.
 */
namespace UiPath.Workflow
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Collections.ObjectModel;

    using UiPath.Project.SourceControl;

    using System.Windows;

    /// <summary>
    /// Interaction logic for ChangesWindow.xaml
    /// </summary>
    public partial class ChangesWindow : Window, INotifyPropertyChanged
    {
        #region Public properties and fields

        /// <summary>
        /// Holds one model per entry of allChanges, in the same order, created once in the
        /// constructor.
        /// </summary>
        public ObservableCollection<PendingChangeModel> ChangedItems { get; private set; }

        private string _commitMessage = null;

        #endregion

        #region Public methods

        /// <summary>
        /// Raises PropertyChanged on every set. The OK handler requires a value only when
        /// CheckInAction is true.
        /// </summary>
        public string CommitMessage
        {
            get
            {
                return _commitMessage;
            }
            set
            {
                _commitMessage = value;
                NotifyOfPropertyChange("CommitMessage");
            }
        }

        /// <summary>
        /// Comes from the constructor's checkIn argument. It picks the window title and decides
        /// whether a commit message is required.
        /// </summary>
        public bool CheckInAction { get; private set; }

        #endregion

        #region Constructors

        public ChangesWindow(IEnumerable<IChange> allChanges, IEnumerable<IChange> selectedChanges, bool checkIn = true)
        {
            this.ChangedItems = new ObservableCollection<PendingChangeModel>();
            foreach (var change in allChanges)
            {
                var model = new PendingChangeModel(change);
                // Matching uses LocalItemPath and Status, not object identity. A change at
                // "Main.xaml" with status Modified is pre-selected if selectedChanges holds any
                // change with that same path and status. The same path with a different status is
                // not selected. selectedChanges is scanned once per change.
                var sameChange = selectedChanges.FirstOrDefault(ch => ch.LocalItemPath == change.LocalItemPath && ch.Status == change.Status);
                model.IsSelected = sameChange != null;
                this.ChangedItems.Add(model);
            }

            this.CheckInAction = checkIn;
            if (checkIn)
            {
                this.Title = "Check In Changes";
            }
            else
            {
                this.Title = "Undo Pending Changes";
            }
            InitializeComponent();
        }


        #endregion

        #region Event Handlers
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedChanges = GetSelectedChanges();
            // With an empty selection, the error is shown and the dialog stays open so the user
            // can pick items.
            if (selectedChanges == null || selectedChanges.Count() == 0)
            {
                NativeMessageBox.ShowError(Properties.Resources.NoChangesSelected);
                return;
            }
            // Uses IsNullOrEmpty, so a message of only spaces passes this check.
            if (this.CheckInAction && string.IsNullOrEmpty(this.CommitMessage))
            {
                NativeMessageBox.ShowError(Properties.Resources.NoCommitMessageWarning);
                return;
            }
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Returns a lazy query. Each enumeration reads the current IsSelected flags, so a caller
        /// enumerating after the dialog closes sees the final selection.
        /// </summary>
        public IEnumerable<IChange> GetSelectedChanges()
        {
            return ChangedItems.Where(ch => ch.IsSelected).Select(ch => ch.Change);
        }

        /// <summary>
        /// Each setter raises its own IsSelected notification, so every row updates individually.
        /// </summary>
        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in this.ChangedItems)
            {
                item.IsSelected = false;
            }
        }


        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in this.ChangedItems)
            {
                item.IsSelected = true;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        protected virtual void NotifyOfPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }

    /// <summary>
    /// Wraps one IChange with a selection flag and path-derived display values for the changes
    /// list.
    /// </summary>
    public class PendingChangeModel : INotifyPropertyChanged
    {
        #region Public properties and fields

        public IChange Change { get; private set; }

        /// <summary>
        /// Returns the file-name part of LocalItemPath, or null when the path is null. For
        /// "C:\proj\Main.xaml" it gives "Main.xaml".
        /// </summary>
        public string Name
        {
            get
            {
                if (this.Change.LocalItemPath != null)
                {

                    return System.IO.Path.GetFileName(this.Change.LocalItemPath);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the directory part of LocalItemPath, or null when the path is null. For
        /// "C:\proj\Main.xaml" it gives "C:\proj".
        /// </summary>
        public string Folder
        {
            get
            {
                if (this.Change.LocalItemPath != null)
                {
                    return System.IO.Path.GetDirectoryName(this.Change.LocalItemPath);
                }
                return null;
            }
        }

        private bool _isSelected = false;
        /// <summary>
        /// Raises the notification on every set, even when the value is unchanged.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                NotifyOfPropertyChange("IsSelected");
            }
        }

        #endregion

        #region Constructors

        public PendingChangeModel(IChange change)
        {
            this.Change = change;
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

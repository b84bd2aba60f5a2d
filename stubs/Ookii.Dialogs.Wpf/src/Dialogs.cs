// Stands in for Ookii.Dialogs.Wpf (not served): the task dialog shown as a plain message box
// (its OK button ends it), the folder picker over the Windows Forms one.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public enum ButtonType { Custom, Ok, Yes, No, Cancel, Retry, Close }

    public enum TaskDialogIcon { Custom, Warning, Error, Information, Shield }

    public class TaskDialogButton
    {
        public TaskDialogButton(ButtonType type) => ButtonType = type;
        public ButtonType ButtonType { get; }
        public string Text { get; set; }
        public bool Default { get; set; }
    }

    public class TaskDialogItemClickedEventArgs : CancelEventArgs
    {
        public TaskDialogItemClickedEventArgs(TaskDialogButton item) => Item = item;
        public TaskDialogButton Item { get; }
    }

    public class TaskDialog : IDisposable
    {
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string ExpandedInformation { get; set; }
        public bool ExpandedByDefault { get; set; }
        public bool AllowDialogCancellation { get; set; }
        public bool EnableHyperlinks { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

        public event EventHandler<TaskDialogItemClickedEventArgs> ButtonClicked;

        public TaskDialogButton ShowDialog(Window owner = null)
        {
            var text = MainInstruction + (string.IsNullOrEmpty(Content) ? "" : Environment.NewLine + Content);
            if (owner != null)
                MessageBox.Show(owner, text, WindowTitle);
            else
                MessageBox.Show(text, WindowTitle);
            // The message box offers only OK, so Buttons, MainIcon and ExpandedInformation change
            // nothing, and the first Ok-type button is reported (a new one outside Buttons if
            // there is none). Ookii shows a real task dialog and returns the button the user
            // clicked.
            var ok = Buttons.FirstOrDefaultOk();
            ButtonClicked?.Invoke(this, new TaskDialogItemClickedEventArgs(ok));
            return ok;
        }

        public void Dispose()
        {
        }
    }

    internal static class ButtonsExtensions
    {
        public static TaskDialogButton FirstOrDefaultOk(this Collection<TaskDialogButton> buttons)
        {
            foreach (var button in buttons)
                if (button.ButtonType == ButtonType.Ok)
                    return button;
            return new TaskDialogButton(ButtonType.Ok);
        }
    }

    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        public string SelectedPath { get; set; }

        public bool? ShowDialog(Window owner = null)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = Description, SelectedPath = SelectedPath ?? "" })
            {
                var result = dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                if (result)
                    SelectedPath = dialog.SelectedPath;
                return result;
            }
        }
    }
}

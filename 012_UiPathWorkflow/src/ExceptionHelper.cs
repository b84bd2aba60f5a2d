/*
 * Shows exceptions to the user in a modal task dialog with copy-to-clipboard, view-logs and OK
 * buttons. HandleInvokerException builds a multi-part text for a failing workflow: its source, a
 * message chosen by exception type, and the type name. The public ShowError overload uses only the
 * exception message as heading and also writes the exception to the trace log. Both end in the
 * private ShowError, which builds the dialog and handles its buttons.
 */
using UiPath.Workflow.Properties;
using Ookii.Dialogs.Wpf;
using System;
using System.Activities;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using UiPath.Configuration;

namespace UiPath.Workflow
{
    public static class ExceptionHelper
    {
        public static void HandleInvokerException(Exception ex, string sourceFile)
        {
            if (ex == null)
            {
                return;
            }

            const string title = "Workflow Exception";

            var exceptionMessage = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(ex.Source))
            {
                exceptionMessage.Append("Source: " + ex.Source);
                exceptionMessage.AppendLine().AppendLine();
            }

            exceptionMessage.Append("Message: ");

            // The exception type picks the message. InvalidWorkflowException and both out-of-range
            // types replace ex.Message with a resource text, NullReferenceException appends a
            // resource text to ex.Message, and anything else keeps ex.Message unchanged.
            if (ex is InvalidWorkflowException)
            {
                exceptionMessage.Append(Resources.InvalidWorkflowException);
            }
            else if (ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException)
            {
                exceptionMessage.Append(Resources.IndexOutOfRangeException);
            }
            else if (ex is NullReferenceException)
            {
                exceptionMessage.Append(ex.Message + " " + Resources.NullReferenceException);
            }
            else
            {
                exceptionMessage.Append(ex.Message);
            }

            exceptionMessage.AppendLine().AppendLine();
            exceptionMessage.Append("Exception Type: " + ex.GetType().Name);

            // A source file such as "C:\p\Main.xaml" gives the heading "Main has thrown an
            // exception"; without one the generic heading stays.
            string header = "An error has occured";
            if (!string.IsNullOrWhiteSpace(sourceFile))
            {
                header = string.Format("{0} has thrown an exception", Path.GetFileNameWithoutExtension(sourceFile));
            }

            // Passing true shows the built text as the dialog content and the full ex.ToString()
            // text as collapsible extra information.
            ShowError(
                header,
                exceptionMessage.ToString(),
                title,
                ex.ToString(),
                true);
        }

        /// <summary>
        /// Unless showDetails is true only the message heading is visible, but the full exception
        /// text is still passed and goes to the clipboard on copy.
        /// </summary>
        public static void ShowError(Exception ex, string title = "UiPath Studio Error", bool showDetails = false)
        {
            Trace.TraceError(ex.ToString());
            ShowError(ex.Message, null, title, ex.ToString(), showDetails);
        }

        /// <summary>
        /// Builds the dialog, shows it modally and disposes it on return, so callers block until it
        /// closes. The content and expanded information are set only when showDetails is true.
        /// </summary>
        private static void ShowError(string errorTitle, string errorMessage, string windowTitle,
            string expandedInfo, bool showDetails)
        {
            using (TaskDialog taskDialog = new TaskDialog())
            {
                taskDialog.WindowTitle = windowTitle;
                taskDialog.MainIcon = TaskDialogIcon.Warning;
                taskDialog.AllowDialogCancellation = false;
                taskDialog.Content = showDetails ? errorMessage : null;
                taskDialog.MainInstruction = errorTitle;
                taskDialog.ExpandedInformation = showDetails ? expandedInfo : null;
                taskDialog.ExpandedByDefault = false;

                var copyButton = new TaskDialogButton(ButtonType.Custom) { Text = Resources.CopyToClipboard };
                taskDialog.Buttons.Add(copyButton);
                var viewLogsButton = new TaskDialogButton(ButtonType.Custom) { Text = Resources.ViewLogs };
                taskDialog.Buttons.Add(viewLogsButton);
                var okButton = new TaskDialogButton(ButtonType.Ok) { Default = true };
                taskDialog.Buttons.Add(okButton);

                // The clicked button is identified by comparing its text with the resource
                // strings, so the two custom buttons need distinct texts.
                taskDialog.ButtonClicked += (sender, e) =>
                {
                    if (Resources.ViewLogs.Equals(e.Item.Text))
                    {
                        // Creating the logs folder first makes sure the path exists before it is
                        // started as a process.
                        Directory.CreateDirectory(UserConfiguration.LogsFolder);

                        using (Process process = new Process())
                        {
                            process.StartInfo.FileName = UserConfiguration.LogsFolder;
                            process.Start();
                        }

                        // Cancelling the click keeps the dialog open after opening the logs or
                        // copying. With AllowDialogCancellation false, only OK closes it.
                        e.Cancel = true;
                    }
                    else if (Resources.CopyToClipboard.Equals(e.Item.Text))
                    {
                        // Copy the error dialog contents
                        StringBuilder clipboardBuilder = new StringBuilder();
                        // The clipboard text is the heading, followed by the message and the
                        // expanded information, each after a blank line. Blank parts are skipped,
                        // and the expanded information is copied even when showDetails kept it
                        // hidden.
                        clipboardBuilder.Append(errorTitle);
                        if (!string.IsNullOrWhiteSpace(errorMessage))
                        {
                            clipboardBuilder.AppendLine().AppendLine();
                            clipboardBuilder.Append(errorMessage);
                        }
                        if (!string.IsNullOrWhiteSpace(expandedInfo))
                        {
                            clipboardBuilder.AppendLine().AppendLine();
                            clipboardBuilder.Append(expandedInfo);
                        }
                        Clipboard.SetText(clipboardBuilder.ToString());
                        e.Cancel = true;
                    }
                };

                taskDialog.ShowDialog();
            }
        }
    }
}

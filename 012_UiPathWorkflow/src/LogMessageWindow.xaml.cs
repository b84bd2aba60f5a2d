/*
 * Shows a message in a window and lets the user copy it. Message is assigned before
 * InitializeComponent, so it is already set when the XAML content is built.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace UiPath.Workflow
{
    /// <summary>
    /// Interaction logic for LogMessageWindow.xaml
    /// </summary>
    public partial class LogMessageWindow : Window
    {
        public string Message { get; set; }

        public LogMessageWindow(string message)
        {
            Message = message;
            InitializeComponent();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the full message text to the clipboard.
            Clipboard.SetText(Message);
        }
    }
}

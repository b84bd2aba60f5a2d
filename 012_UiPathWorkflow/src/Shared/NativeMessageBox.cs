/*
 * Wraps WPF message boxes so each is owned by a studio window, and maps their results to the
 * studio's own answer enum. Every public message helper goes through Show, which picks the window
 * with the given handle or, without one, the active window. Small helpers hide and restore the
 * main window, get a window's native handle and show exceptions. Others fetch a file's shell icon
 * and compare doubles loosely.
 */
using System;
using System.Linq;
using System.Windows;

namespace UiPath.Workflow
{
    /// <summary>
    /// The studio's message boxes, owned by the active window (or the window whose handle is
    /// given).
    /// </summary>
    public static class NativeMessageBox
    {
        public enum MessageBoxResult
        {
            Yes,
            No,
            Cancel,
            NoIgnore
        }

        public static void ShowError(string message, string title = "Error") => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

        public static void ShowWarning(string message, string title = "Warning") => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

        public static void ShowInfo(string message, string title = "Info") => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

        public static bool ShowQuestion(string message, string title = "Question") =>
            Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

        public static MessageBoxResult ShowYesNoCancelQuestion(string message, string title = "Question", IntPtr owner = default(IntPtr))
        {
            // Yes and No map directly; any other result, such as closing the box, is reported as
            // Cancel.
            switch (Show(message, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, owner))
            {
                case System.Windows.MessageBoxResult.Yes:
                    return MessageBoxResult.Yes;
                case System.Windows.MessageBoxResult.No:
                    return MessageBoxResult.No;
                default:
                    return MessageBoxResult.Cancel;
            }
        }

        private static System.Windows.MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image, IntPtr owner = default(IntPtr))
        {
            // With an owner handle, only the window with that handle qualifies; without one, the
            // active window does. With no application or no match, the box opens unowned.
            var window = Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => owner != IntPtr.Zero ? w.GetIntPtr() == owner : w.IsActive);
            return window != null
                ? MessageBox.Show(window, message, title, buttons, image)
                : MessageBox.Show(message, title, buttons, image);
        }
    }

    /// <summary>The studio's main window, hidden while a recording runs.</summary>
    public static class NativeWindow
    {
        public static void HideMain() => Application.Current?.MainWindow?.Hide();

        public static void ShowMain()
        {
            var window = Application.Current?.MainWindow;
            if (window == null)
                return;
            window.Show();
            // Show alone can leave the window behind others; Activate brings it to the front and
            // gives it focus.
            window.Activate();
        }
    }

    public static class WindowExtensions
    {
        /// <summary>
        /// A null window gives IntPtr.Zero, which Show treats as having no owner.
        /// </summary>
        public static IntPtr GetIntPtr(this Window window) =>
            window == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(window).Handle;
    }

    public static class ExceptionExtensions
    {
        public static void ShowError(this Exception exception) => ExceptionHelper.ShowError(exception);
    }

    /// <summary>The shell's icon for a file.</summary>
    public static class IconTools
    {
        public static System.Drawing.Icon GetIconForFile(string path, ShellIconSize size)
        {
            var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            // Only SmallIcon asks for the 16×16 image from the icon; other sizes, and a null
            // result, come back as extracted.
            return icon == null || size != ShellIconSize.SmallIcon ? icon : new System.Drawing.Icon(icon, 16, 16);
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Values closer than half a unit count as equal: 10.2 and 10.6 differ by 0.4 and match,
        /// while 10 and 10.5 differ by 0.5 and do not.
        /// </summary>
        public static bool IsApproximatelyEqual(double value1, double value2) => Math.Abs(value1 - value2) < 0.5;
    }
}

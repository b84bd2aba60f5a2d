/*
 * Shows a popup with a text box next to a placement element and raises NameCommited at most once
 * with the trimmed text. Open resets state, sizes and shows the popup, and focuses the box. Escape
 * closes without committing. Return only closes the popup. Each focus-loss handler funnels into
 * CreateVariable, where the _canCreate flag decides whether to commit. When the popup closes,
 * keyboard focus returns to the placement target.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace UiPath.Workflow.ExpressionEditor
{
    public partial class InputNamePopup
    {
        /// <summary>
        /// True means the next CreateVariable call raises NameCommited. It is cleared after one
        /// commit or on Escape, and set again by Open.
        /// </summary>
        private bool _canCreate = true;

        public InputNamePopup(FrameworkElement placement)
        {
            InitializeComponent();
            InputPopup.PlacementTarget = placement;
            LostFocus += InputNamePopup_LostFocus;
            LostKeyboardFocus += InputNamePopup_LostKeyboardFocus;
        }

        internal event EventHandler<TextCommitEventArgs> NameCommited;

        public bool HasFocused
        {
            get
            {
                return InputPopup.IsKeyboardFocused || InputPopup.IsKeyboardFocusWithin || IsFocused || IsKeyboardFocused || IsKeyboardFocusWithin;
            }
        }

        public void Open(double width)
        {
            _canCreate = true;
            NameInput.Clear();
            // A NaN width, such as an unset Width, falls back to 200.
            InputPopup.Width = double.IsNaN(width) ? 200d : width;
            InputPopup.IsOpen = true;
            Keyboard.Focus(NameInput);
        }

        private void InputNamePopup_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CreateVariable(sender);
        }

        private void InputNamePopup_LostFocus(object sender, RoutedEventArgs e)
        {
            CreateVariable(sender);
        }

        private void Border_LostFocus(object sender, RoutedEventArgs e)
        {
            CreateVariable(sender);
        }

        private void NameInput_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _canCreate = false;
                InputPopup.IsOpen = false;
            }
            if (e.Key == Key.Return)
            {
                InputPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Several focus-loss events can fire for one dismissal; clearing the flag first means only
        /// the first of them commits.
        /// </summary>
        private void CreateVariable(object sender)
        {
            InputPopup.IsOpen = false;
            if (!_canCreate)
            {
                return;
            }
            _canCreate = false;
            NameCommited.Invoke(sender, new TextCommitEventArgs(NameInput.Text));
        }

        private void InputPopup_Closed(object sender, EventArgs e)
        {
            Keyboard.Focus(InputPopup.PlacementTarget);
        }
    }
}

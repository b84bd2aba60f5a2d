/*
 * Supplies a completion list box whose items mark a left mouse press as handled before base
 * handling, then select themselves explicitly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UiPath.Workflow.ExpressionEditor
{
    public class CustomCompletionListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new CustomCompletionListBoxItem();
        }
    }

    public class CustomCompletionListBoxItem : ListBoxItem
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            e.Handled = true;
            base.OnMouseLeftButtonDown(e);
            // Selection is set after the base call, so a click always leaves the item selected.
            IsSelected = true;
        }
    }
}

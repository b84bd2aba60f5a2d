/*
 * Marks each tunneling PreviewMouseWheel on the element as handled and raises a new bubbling
 * MouseWheel from the element itself with the same delta. Inner controls therefore never scroll,
 * and the wheel reaches enclosing scroll hosts instead.
 */
using System.Windows;
using System.Windows.Input;

using System.Windows.Interactivity;

namespace UiPath.Workflow
{
    public sealed class ScrollEventBehavior : Behavior<UIElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.PreviewMouseWheel += this.AssociatedObject_PreviewMouseWheel;
        }

        protected override void OnDetaching()
        {
            // Unsubscribes before base detaching, while AssociatedObject is still set.
            this.AssociatedObject.PreviewMouseWheel -= this.AssociatedObject_PreviewMouseWheel;
            base.OnDetaching();
        }

        private void AssociatedObject_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            eventArg.RoutedEvent = UIElement.MouseWheelEvent;
            this.AssociatedObject.RaiseEvent(eventArg);
        }
    }
}

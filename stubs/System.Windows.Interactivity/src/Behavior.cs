// Stands in for System.Windows.Interactivity (Blend SDK, not served): a behavior attached to one
// element through Interaction.Behaviors.
using System.Collections.ObjectModel;
using System.Windows;

namespace System.Windows.Interactivity
{
    public abstract class Behavior<T> : DependencyObject, IAttachedObject where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        DependencyObject IAttachedObject.AssociatedObject => AssociatedObject;

        /// <summary>
        /// Attaching to a second element is not refused in this stub; the library throws
        /// InvalidOperationException.
        /// </summary>
        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = (T)dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }

    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }
        void Attach(DependencyObject dependencyObject);
        void Detach();
    }

    /// <summary>
    /// Removing a behavior does not detach it in this stub, unlike the Blend library, which
    /// detaches removed items.
    /// </summary>
    public class BehaviorCollection : Collection<IAttachedObject>
    {
        internal DependencyObject Owner;

        protected override void InsertItem(int index, IAttachedObject item)
        {
            base.InsertItem(index, item);
            if (Owner != null)
                item.Attach(Owner);
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
                obj.SetValue(BehaviorsProperty, behaviors = new BehaviorCollection { Owner = obj });
            return behaviors;
        }
    }
}

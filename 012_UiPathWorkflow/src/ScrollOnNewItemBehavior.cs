/*
 * Keeps a ListBox scrolled to its last item as items arrive, unless the user has scrolled away
 * from the bottom. On Loaded it subscribes to the ItemsSource change notifications and to the
 * ScrollChanged event of the first ScrollViewer in the visual tree, and on Unloaded it removes
 * both handlers. Each scroll change records whether the view sits at the bottom, and additions or
 * resets only scroll to the end while it does.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Interactivity;

namespace UiPath.Workflow
{
    public class ScrollOnNewItemBehavior : Behavior<ListBox>
    {
        /// <summary>
        /// True while the vertical offset differs from the scrollable height, meaning the view is
        /// not at the bottom.
        /// </summary>
        private bool _userScrolled;
        private ScrollViewer _scrollViewer;

        protected override void OnAttached()
        {
            AssociatedObject.Loaded += OnLoaded;
            AssociatedObject.Unloaded += OnUnLoaded;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= OnLoaded;
            AssociatedObject.Unloaded -= OnUnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only a source that raises collection change notifications is watched; a plain list
            // gets no automatic scrolling.
            var items = AssociatedObject.ItemsSource as INotifyCollectionChanged;
            if (items != null)
            {
                items.CollectionChanged += OnCollectionChanged;
            }

            // Runs on Loaded, when the template's visual children can be searched. The first match
            // in depth-first order is taken.
            _scrollViewer = GetVisualChildCollection<ScrollViewer>(AssociatedObject).FirstOrDefault();
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
            }
        }

        private void OnUnLoaded(object sender, RoutedEventArgs e)
        {
            var items = AssociatedObject.ItemsSource as INotifyCollectionChanged;
            if (items != null)
            {
                items.CollectionChanged -= OnCollectionChanged;
            }

            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset is included so that clearing or replacing the whole collection also jumps to
            // the end.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
            {
                if (!_userScrolled)
                {
                    _scrollViewer?.ScrollToEnd();
                }
            }
        }
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_scrollViewer != null)
            {
                //Every time a new item is added, both The _userScrolled and _scrollViewer.VerticalOffset==_scrollViewer.ScrollableHeight are true
                //And this and only this would mean user scrolled it somehow.
                _userScrolled = _scrollViewer.VerticalOffset != _scrollViewer.ScrollableHeight;
            }
        }

        private static List<T> GetVisualChildCollection<T>(object parent) where T : Visual
        {
            List<T> visualCollection = new List<T>();

            GetVisualChildCollection<T>(parent as DependencyObject, visualCollection);

            return visualCollection;
        }

        private static void GetVisualChildCollection<T>(DependencyObject parent, List<T> visualCollection) where T : Visual
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // A matching child is collected but not searched further, so a ScrollViewer nested
                // inside another is never reached.
                if (child is T visual)
                {
                    visualCollection.Add(visual);
                }
                else if (child != null)
                {
                    GetVisualChildCollection(child, visualCollection);
                }
            }
        }
    }
}

/*
 * Gives a binding a sorted view over a toolbox list, with categories ahead of activities and
 * activities ordered by display name.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace UiPath.Workflow
{
    public class ToolboxItemListToSortedListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new ListCollectionView(value as IList)
            {
                CustomSort = new ToolboxItemComparer()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        private class ToolboxItemComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                // Any two categories compare equal, so the comparer sets no order among them; a
                // category against an activity returns -1, putting categories first.
                var fromCategory = x is CategoryViewModel;
                var toCategory = y is CategoryViewModel;

                if (fromCategory && toCategory)
                {
                    return 0;
                }
                
                if (fromCategory)
                {
                    return -1;
                }

                if (toCategory)
                {
                    return 1;
                }

                var fromActivity = x as ActivityViewModel;
                var toActivity = y as ActivityViewModel;

                // Both items are treated as activities here; string.Compare is culture-sensitive
                // and orders a null name before any other.
                return string.Compare(fromActivity.DisplayName, toActivity.DisplayName);
            }
        }
    }
}

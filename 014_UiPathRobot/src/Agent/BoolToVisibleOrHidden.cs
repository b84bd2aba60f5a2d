/*
 * Maps true to Visible, and false to Hidden or Collapsed depending on Collapse. ConvertBack
 * returns true only for Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UiPath.Robot.Agent
{
    public class BoolToVisibleOrHidden : IValueConverter
    {
        public bool Collapse { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value makes this cast throw. Hidden keeps the element's layout
            // space, while Collapsed removes it.
            if ((bool)value)
            {
                return Visibility.Visible;
            }

            // Collapse selects which of the two invisible states false maps to.
            return Collapse ? Visibility.Collapsed : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Visibility)value == Visibility.Visible;
        }
    }
}

/*
 * Shows a bound path as its bare file name for display, so "C:\w\Main.xaml" becomes "Main" and
 * null stays null. ConvertBack does nothing, so the binding works one way only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace UiPath.Workflow
{
    public class FullPathToFileNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            return System.IO.Path.GetFileNameWithoutExtension(value.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}

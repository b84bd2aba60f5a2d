/*
 * One-way converter that shows a DateTime as text in the thread's current culture.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace UiPath.Workflow
{
    public class DateTimeToCurrentCultureConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a DateTime, null included, passes through unchanged; the
            // binding's culture argument is not used.
            DateTime? dateTime = value as DateTime?;

            if (!dateTime.HasValue)
            {
                return value;
            }

            return dateTime.Value.ToString(CultureInfo.CurrentCulture);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // DoNothing leaves the source value as it is.
            return Binding.DoNothing;
        }
    }
}

/*
 * Turns the converter parameter, a key in the application resources naming a DrawingBrush, into a
 * DrawingImage that an Image control can show. The bound value is ignored. A null parameter or any
 * error gives null, with errors traced, and ConvertBack leaves the source unchanged.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace UiPath.Workflow
{
    public class ResourceToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (parameter == null)
                {
                    return null;
                }

                DrawingBrush drawingBrush = Application.Current.Resources[parameter] as DrawingBrush;

                // The current value of the shared drawing is cloned so the image holds its own
                // copy. A key that is missing or not a DrawingBrush throws here and the converter
                // returns null.
                return new DrawingImage { Drawing = drawingBrush.Drawing.CloneCurrentValue() };
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}

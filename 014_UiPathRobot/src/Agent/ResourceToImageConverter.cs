/*
 * Turns the key of an application resource that holds a DrawingBrush into a DrawingImage for
 * bindings. When a converter parameter is given, it takes precedence over the bound value as the
 * key.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace UiPath.Robot.Agent
{
    public class ResourceToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value == null && parameter == null)
                {
                    throw new ArgumentNullException("value, parameter");
                }

                object key = parameter ?? value;
                // The drawing is cloned with its current values, so the image doesn't share the
                // resource's drawing. A missing key or a non-DrawingBrush resource throws a null
                // reference here, which is caught and yields null.
                return new DrawingImage((Application.Current.Resources[key] as DrawingBrush).Drawing.CloneCurrentValue());
            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.ToString());
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // DoNothing tells the binding to leave its source unchanged.
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}

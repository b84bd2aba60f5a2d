using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Converts a brush resource into an image for the rest of the framework to use
    /// Pass any image resource as a parameter. Empty parameter will result in null value
    /// Example usage:  {Binding Converter={StaticResource ResourceToImageConverter}, 
    ///                          ConverterParameter='DeleteIcon_Appbar'}
    /// </summary>
    public class ResourceToImageConverter : IValueConverter
    {
        /// <summary>
        /// Returns null on a null parameter or on any failure, so a bad resource key leaves the
        /// bound image empty instead of breaking the binding.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (parameter == null) return null;

                var resourceObject = Application.Current.Resources[parameter] as DrawingBrush;

                var image = new DrawingImage();
                // A missing or non-DrawingBrush resource still yields an empty DrawingImage, not
                // null. The drawing is cloned so freezing the image never freezes the shared
                // resource.
                image.Drawing = resourceObject?.Drawing.CloneCurrentValue();
                // Freezing makes the image read-only and usable across threads; skipped when the
                // drawing holds unfreezable parts.
                if (image.CanFreeze) image.Freeze();
                return image;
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

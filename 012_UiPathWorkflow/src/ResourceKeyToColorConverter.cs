using ActiproSoftware.Windows.Themes;
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace UiPath.Workflow
{
    /// <summary>
    /// Converts a <see cref="ResourceKey"/> to the underlying color as  a <see cref="Color"/>.
    /// </summary>
    public class ResourceKeyToColorConverter : IValueConverter
    {
        #region Public Methods

        /// <summary>
        /// Converts a value to another value. 
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The type of the expected return value.</param>
        /// <param name="parameter">An optional paramter to be used in the converter logic.</param>
        /// <param name="culture">The <see cref="CultureInfo"/> to use.</param>
        /// <returns>The converted value.</returns>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any failure during lookup returns null instead of the input value.
            try
            {
                var resourceKey = value as ResourceKey;
                if (resourceKey == null)
                {
                    return value;
                }

                var themeName = ThemeManager.CurrentTheme;
                ResourceDictionary resourceDictionary = null;
                if (!string.IsNullOrEmpty(themeName))
                {
                    // Handle high contrast black alias
                    if (themeName.StartsWith(ThemeName.HighContrastBlack.ToString()))
                    {
                        themeName = ThemeName.HighContrastBlack.ToString();
                    }

                    // Load the source
                    resourceDictionary = new ResourceDictionary();
                    // If the theme file cannot be located, the empty dictionary stays and every
                    // lookup falls back to the input value.
                    try
                    {
                        var assembly = typeof(SharedThemeCatalog).Assembly;
                        resourceDictionary.Source = ActiproSoftware.Windows.ResourceHelper.GetLocationUri(assembly, "Themes/Includes/Assets/" + themeName + ".xaml");
                    }
                    catch { }
                }
                if (resourceDictionary == null)
                {
                    return value;
                }

                // Only SolidColorBrush resources have a single color; other brush types are
                // treated as not found.
                var brush = resourceDictionary[resourceKey] as SolidColorBrush;
                if (brush == null)
                {
                    // Check merged dictionaries
                    if ((resourceDictionary.MergedDictionaries != null) && (resourceDictionary.MergedDictionaries.Count > 0))
                    {
                        // Only one level of merged dictionaries is searched, in order, and the
                        // first match wins.
                        foreach (var mergedDictionary in resourceDictionary.MergedDictionaries)
                        {
                            brush = mergedDictionary[resourceKey] as SolidColorBrush;
                            if (brush != null)
                            {
                                return brush.Color;
                            }
                        }
                    }
                }

                return (brush != null ? brush.Color : value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a value back; not supported by this converter.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>Never returns.</returns>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}

/*
 * Turns a SelectorStatus, or any value whose string form parses as one, into its localized tooltip
 * text for one-way bindings.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;
using static System.Enum;
using UiPath.SelectorEditor.LocalizationResources;

namespace UiPath.SelectorEditor
{
    /// <summary>
    ///     Converts selector status to tooltip message
    ///     Example usage:
    ///     {Binding ElementName=XamlElement,Path=ElementPath, Converter={StaticResource StatusTooltipConverter}}
    /// </summary>
    public class StatusTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            try
            {
                // Enum.TryParse accepts a member name such as Unknown or a numeric string, and any
                // other text yields null.
                if (!TryParse(value.ToString(), out SelectorStatus status)) return null;
                switch (status)
                {
                    case SelectorStatus.Invalid:
                        return strings.SelectorStatus_Invalid_Tooltip;
                    case SelectorStatus.Valid:
                        return strings.SelectorStatus_Valid_Tooltip;
                    case SelectorStatus.Unknown:
                        return strings.SelectorStatus_Unknown_Tooltip;
                    // Statuses without a tooltip, such as None, give null so no tooltip shows.
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Conversion is one-way, so writing back leaves the source untouched.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}

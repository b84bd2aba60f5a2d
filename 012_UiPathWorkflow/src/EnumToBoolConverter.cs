/*
 * Lets a boolean UI state stand for one member of an enum-valued property, with the converter
 * parameter naming that member as a string. Convert reports whether the bound value equals the
 * named member. ConvertBack writes the member back only when the control becomes true. Any error
 * is traced and read as false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;

namespace UiPath.Workflow
{
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                string param = parameter as string;

                if (param == null)
                {
                    return false;
                }

                // A value not defined in its enum, such as a cast integer, gives false before any
                // parsing; a null value throws here and the catch also returns false.
                if (!Enum.IsDefined(value.GetType(), value))
                {
                    return false;
                }

                // The parameter is parsed against the value's own enum type, so a name that type
                // lacks throws and ends in the catch.
                return Enum.Parse(value.GetType(), param).Equals(value);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return false;    
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                string param = parameter as string;
                // A control turning false returns DoNothing, so the source keeps its value and
                // only the control that became true writes the member back.
                if (param == null || value.Equals(false))
                {
                    return Binding.DoNothing;
                }

                return Enum.Parse(targetType, param);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return string.Empty;
            }
        }
    }
}

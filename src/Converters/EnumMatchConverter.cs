/*
 * Binds a group of radio buttons to one enum value. A button is checked when the value's name
 * matches its parameter, ignoring case. Checking a button writes the parsed enum back to the
 * source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DmdControlSystem.Converters
{
    /// <summary>
    /// Two-way converter for enum RadioButton binding.
    /// ConverterParameter is the enum name string to compare.
    /// </summary>
    public class EnumMatchConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null) return false;
            return value.ToString().Equals(parameter.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking returns Binding.DoNothing, so the source keeps the value set by the newly
            // checked button. Enum.Parse is case-sensitive here, unlike the comparison in Convert.
            return (value != null && (bool)value)
                ? Enum.Parse(targetType, parameter.ToString())
                : Binding.DoNothing;
        }
    }
}

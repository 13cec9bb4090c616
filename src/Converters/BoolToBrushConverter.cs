/*
 * Maps a bound boolean to one of four static LED brushes. False, null or any non-bool value gives
 * gray. Otherwise the string parameter picks the color: red for "error", amber for "event", and
 * green for anything else. Conversion is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DmdControlSystem.Converters
{
    /// <summary>
    /// Converts a bool state into a LED color brush (GREEN / AMBER / RED / GRAY).
    /// ConverterParameter values: "normal" (default), "error", "event".
    /// </summary>
    public class BoolToBrushConverter : IValueConverter
    {
        /// <summary>
        /// These brush instances are shared by every binding that uses this converter.
        /// </summary>
        private static readonly SolidColorBrush ActiveGreen  = new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x00));
        private static readonly SolidColorBrush ActiveAmber  = new SolidColorBrush(Color.FromRgb(0xF0, 0xA0, 0x00));
        private static readonly SolidColorBrush ActiveRed    = new SolidColorBrush(Color.FromRgb(0xE0, 0x30, 0x30));
        private static readonly SolidColorBrush InactiveGray = new SolidColorBrush(Color.FromRgb(0xBB, 0xBB, 0xBB));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool active = value is bool b && b;
            if (!active) return InactiveGray;

            // A parameter that is not a string also becomes "normal". The switch is
            // case-sensitive, so "Error" yields green.
            string mode = parameter as string ?? "normal";
            switch (mode)
            {
                case "error": return ActiveRed;
                case "event": return ActiveAmber;
                default:      return ActiveGreen;
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

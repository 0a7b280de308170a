/*
 * Converts a bool for WPF binding into the text "Да" (only for true) or "Нет". Back-conversion
 * gives true only for "Да" in any letter case; any other value, null included, gives false.
 */
using System;
using System.Windows.Data;

namespace NorbeRex.Helpers
{
    public class BoolToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value is bool b && b) ? "Да" : "Нет";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is string s && s.Equals("Да", StringComparison.OrdinalIgnoreCase);
        }
    }
}

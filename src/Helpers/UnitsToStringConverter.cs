/*
 * WPF one-way converter that shows a unit code as a short Russian unit name: 0 and 1 give "шт", 4
 * "гр", 5 "кг", 22 "мл", 23 "л". Only boxed long values are matched, so an int or an unlisted code
 * is shown unchanged. ConvertBack returns its input unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorbeRex.Helpers
{
    public class UnitsToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is long v)
            {
                switch (v)
                {
                    case 0:
                    case 1:
                        return "шт";
                    case 4:
                        return "гр";
                    case 5:
                        return "кг";
                    case 22:
                        return "мл";
                    case 23:
                        return "л";
                }
            }
            
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}

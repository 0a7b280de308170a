/*
 * A WPF binding converter that reformats compact fiscal timestamps for display and works one way
 * only.
 */
using System;
using System.Globalization;
using System.Windows.Data; // Common for converters

namespace NorbeRex.Helpers;

public class FiscalDateTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a 14-character yyyyMMddHHmmss string is reformatted. Anything else, including
        // unparsable strings and null, is returned unchanged.
        if (value is string stringValue && stringValue.Length == 14 && DateTime.TryParseExact(
                stringValue,
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedDate))
        {
            return parsedDate.ToString("dd.MM.yyyy HH:mm:ss");
        }

        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

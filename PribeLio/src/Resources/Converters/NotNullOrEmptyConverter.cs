/*
 * One-way converter that tests whether the bound value's text form is non-empty.
 */
using System;
using System.Windows.Data;

namespace PribeLio.Resources.Converters
{
    internal sealed class NotNullOrEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Uses ToString, so null or empty text gives false, while a number such as 0 gives
            // true because its text is "0".
            return !string.IsNullOrEmpty(value?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

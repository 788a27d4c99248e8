/*
 * One-way converter that yields true for any non-null bound value, including an empty string or
 * zero.
 */
using System;
using System.Windows.Data;

namespace PribeLio.Resources.Converters
{
    public class NotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null;
        }

        /// <summary>
        /// Only one-way bindings are supported; converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

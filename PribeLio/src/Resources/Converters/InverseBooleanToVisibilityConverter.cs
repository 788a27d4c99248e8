/*
 * Binding converter that hides an element when the bound value is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PribeLio.Resources.Converters
{
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }

            // Non-bool input, including null, shows the element; for example false gives Visible,
            // true gives Collapsed and null gives Visible.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

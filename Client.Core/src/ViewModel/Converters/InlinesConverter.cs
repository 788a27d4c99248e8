using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Client.Core.Model.Inlines;

namespace Client.Core.ViewModel.Converters
{
    /// <summary>
    /// Turns ErrorViewModel.ErrorMessage (a list of inline items) into a wrapping TextBlock that
    /// holds their inlines, since TextBlock.Inlines cannot be bound. Bind it as content, e.g.
    /// ContentControl.Content. Anything else gives an empty TextBlock.
    /// </summary>
    public sealed class InlinesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };

            if (value is IEnumerable<IInlineItem> items)
            {
                foreach (var item in items)
                {
                    var inline = item?.CreateInline();
                    if (inline != null)
                    {
                        textBlock.Inlines.Add(inline);
                    }
                }
            }

            return textBlock;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

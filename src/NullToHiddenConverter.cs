/*
 * Binding converter that turns null into Hidden, which keeps the layout space, and anything else
 * into Visible; it converts one way only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PdfAnnotator;

/// <summary>null → Hidden，否则 Visible</summary>
public class NullToHiddenConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value == null ? Visibility.Hidden : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

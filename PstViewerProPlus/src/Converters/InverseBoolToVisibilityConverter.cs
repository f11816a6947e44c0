using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PstViewer.Converters;

/// <summary>
/// Converts a boolean value to Visibility with inverse logic.
/// True → Collapsed, False → Visible.
/// </summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any non-bool value, including null, yields Visible.
        if (value is bool b)
        {
            return b ? Visibility.Collapsed : Visibility.Visible;
        }

        return Visibility.Visible;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Both Hidden and Collapsed map back to true.
        if (value is Visibility v)
        {
            return v != Visibility.Visible;
        }

        return false;
    }
}

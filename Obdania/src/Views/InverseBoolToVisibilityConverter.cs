/*
 * Value converter that shows an element when the bound value is not true and collapses it when it
 * is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Obdania.Views;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true collapses; false, null and non-bool values all give Visible.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        // Collapsed maps back to true; Visible and Hidden both map back to false.
        return value is Visibility visibility && visibility == Visibility.Collapsed;
    }
}

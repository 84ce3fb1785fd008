/*
 * One-way converter that gives visibility from a string, collapsing null, empty or whitespace-only
 * text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Obdania.Views;

/// <summary>
/// Collapses an empty or whitespace string, shows anything else.
/// </summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Supports one-way bindings only; a binding that writes back throws here.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture) => throw new NotSupportedException();
}

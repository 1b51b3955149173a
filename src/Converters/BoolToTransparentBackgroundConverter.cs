/*
 * Picks the content background from a bool: transparent for true, otherwise the theme's BgPrimary
 * brush, with a fixed color when that resource can't be found.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует bool в фоновый цвет контента.
/// true → прозрачный фон.
/// false → BgPrimary из ресурсов темы.
/// </summary>
public class BoolToTransparentBackgroundConverter : IValueConverter
{
    public static BoolToTransparentBackgroundConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true matches; false, null and non-bool values all get the opaque
        // background.
        if (value is true)
            return Brushes.Transparent;

        // Resolved with the current theme variant, so light and dark themes each return their own
        // BgPrimary.
        if (Avalonia.Application.Current?.TryGetResource("BgPrimary", Avalonia.Application.Current.ActualThemeVariant, out var themeBrush) == true
            && themeBrush is IBrush backgroundBrush)
            return backgroundBrush;

        return new SolidColorBrush(Color.Parse("#F0F0F0"));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

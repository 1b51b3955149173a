/*
 * Maps a color name to the matching FaqIcon brush from the active theme, using gray for unknown
 * names and a fixed color when no resource is found.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует строковый цвет иконки в Brush из ресурсов темы.
/// Поддерживаемые цвета: red, orange, green, blue, purple, indigo, yellow.
/// </summary>
public class FaqIconColorToBrushConverter : IValueConverter
{
    public static FaqIconColorToBrushConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Names are trimmed and lowercased, so " Red " maps to FaqIconRed; null, non-string and
        // unlisted values all fall to FaqIconGray.
        var name = (value as string)?.Trim().ToLowerInvariant() switch
        {
            "red" => "FaqIconRed",
            "orange" => "FaqIconOrange",
            "green" => "FaqIconGreen",
            "blue" => "FaqIconBlue",
            "purple" => "FaqIconPurple",
            "indigo" => "FaqIconIndigo",
            "yellow" => "FaqIconYellow",
            _ => "FaqIconGray"
        };

        if (Application.Current?.TryGetResource(name, Application.Current.ActualThemeVariant, out var brush) == true
            && brush is IBrush iconBrush)
            return iconBrush;

        // Reached when there is no current application or the resource is missing or not a brush.
        return new SolidColorBrush(Color.Parse("#8E8E93"));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует имя SF-символа (например, "questionmark.circle") в Geometry из ресурсов
/// приложения. Ключ ресурса — "Sf." + имя символа (такие ключи кладёт AppleSfIcons.axaml);
/// если символа нет — FaqQuestionIconGeometry, иначе null.
/// </summary>
public class SfSymbolToGeometryConverter : IValueConverter
{
    public static SfSymbolToGeometryConverter Instance { get; } = new();

    private const string KeyPrefix = "Sf.";
    private const string FallbackKey = "FaqQuestionIconGeometry";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Lookup(value as string) ?? Find(FallbackKey);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>Geometry символа или null, если такого ресурса нет (без запасной иконки).</summary>
    public static Geometry? Lookup(string? symbol)
        => string.IsNullOrWhiteSpace(symbol) ? null : Find(KeyPrefix + symbol.Trim());

    private static Geometry? Find(string key)
    {
        var app = Application.Current;
        return app?.TryGetResource(key, app.ActualThemeVariant, out var resource) == true
            ? resource as Geometry
            : null;
    }
}

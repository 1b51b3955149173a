using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует строку в bool: true, если строка не пустая и не из одних пробелов.
/// </summary>
public class StringNotEmptyConverter : IValueConverter
{
    public static StringNotEmptyConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrWhiteSpace(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует значение в bool: true, если его строка совпадает с ConverterParameter
/// (без учёта регистра) — например, текущая страница или статус платежа ("success", "pending").
/// </summary>
public class PageIsActiveConverter : IValueConverter
{
    public static PageIsActiveConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

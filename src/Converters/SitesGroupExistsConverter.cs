using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует номер группы сайтов в bool: true, если представление группы есть.
/// С ConverterParameter=missing — наоборот: true, если группы нет (показать заглушку).
/// </summary>
public class SitesGroupExistsConverter : IValueConverter
{
    public static SitesGroupExistsConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var exists = SitesGroupToViewConverter.GroupType(value) is not null;
        return string.Equals(parameter as string, "missing", StringComparison.OrdinalIgnoreCase) ? !exists : exists;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

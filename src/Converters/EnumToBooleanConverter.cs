using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует enum (или число) в bool: true, если значение равно ConverterParameter.
/// Параметр — номер значения ("0", "1", …) или его имя.
/// </summary>
public class EnumToBooleanConverter : IValueConverter
{
    public static EnumToBooleanConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null || parameter is null) return false;
        var expected = parameter.ToString();
        // Числовой параметр сравнивается с номером значения enum, имя — с именем.
        var actual = value is Enum && int.TryParse(expected, out _)
            ? System.Convert.ToInt64(value, CultureInfo.InvariantCulture)
            : value;
        return string.Equals(System.Convert.ToString(actual, CultureInfo.InvariantCulture), expected,
            StringComparison.OrdinalIgnoreCase);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

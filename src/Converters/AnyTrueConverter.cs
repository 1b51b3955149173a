using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriRia.Converters;

/// <summary>
/// MultiValue-конвертер: возвращает true, если хотя бы одно значение — true.
/// Используется для объединения нескольких IsVisible в одно условие.
/// </summary>
public class AnyTrueConverter : IMultiValueConverter
{
    public static readonly AnyTrueConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        if (values is null) return false;
        return values.Any(v => v is bool b && b);
    }
}

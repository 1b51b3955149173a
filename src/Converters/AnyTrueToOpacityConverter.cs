using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriRia.Converters;

/// <summary>
/// MultiValue-конвертер: возвращает Opacity 0, если хотя бы одно значение — true,
/// иначе Opacity 1.0.
/// </summary>
public class AnyTrueToOpacityConverter : IMultiValueConverter
{
    public static readonly AnyTrueToOpacityConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        if (values is null) return 1.0;
        return values.Any(v => v is bool b && b) ? 0.0 : 1.0;
    }
}

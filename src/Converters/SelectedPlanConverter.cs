using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriRia.Converters;

/// <summary>
/// MultiValue-конвертер: [SelectedPlanId, Id тарифа] → true, если этот тариф выбран.
/// </summary>
public class SelectedPlanConverter : IMultiValueConverter
{
    public static readonly SelectedPlanConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        if (values is null || values.Count < 2 || values[0] is null || values[1] is null) return false;
        return string.Equals(values[0]!.ToString(), values[1]!.ToString(), StringComparison.Ordinal);
    }
}

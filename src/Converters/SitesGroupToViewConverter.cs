using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует номер группы сайтов (CurrentGroup) в её представление:
/// 1 → новый Views.Sites.Groups.Group01 и т. д.; null, если такой группы нет.
/// </summary>
public class SitesGroupToViewConverter : IValueConverter
{
    public static SitesGroupToViewConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var type = GroupType(value);
        return type is null ? null : Activator.CreateInstance(type);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>Тип представления группы с этим номером или null.</summary>
    public static Type? GroupType(object? value)
    {
        if (!int.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var number) || number <= 0)
            return null;
        return typeof(SitesGroupToViewConverter).Assembly.GetType($"TalriRia.Views.Sites.Groups.Group{number:00}");
    }
}

using Avalonia.Data.Converters;
using TalriRia.Models;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует AppNotificationType в символ внутри значка уведомления:
/// Info → «i», Success → «✓», Warning → «!», Error → «✕».
/// </summary>
public class NotificationTypeToGlyphConverter : IValueConverter
{
    public static NotificationTypeToGlyphConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            AppNotificationType.Success => "✓",
            AppNotificationType.Warning => "!",
            AppNotificationType.Error => "✕",
            _ => "i"
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

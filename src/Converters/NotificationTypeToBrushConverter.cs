using Avalonia.Data.Converters;
using Avalonia.Media;
using TalriRia.Models;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует AppNotificationType в фон кружка-значка уведомления:
/// Info → синий, Success → зелёный, Warning → оранжевый, Error → красный.
/// </summary>
public class NotificationTypeToBrushConverter : IValueConverter
{
    public static NotificationTypeToBrushConverter Instance { get; } = new();

    private static readonly SolidColorBrush InfoBrush = new(Color.Parse("#007AFF"));
    private static readonly SolidColorBrush SuccessBrush = new(Color.Parse("#34C759"));
    private static readonly SolidColorBrush WarningBrush = new(Color.Parse("#FF9500"));
    private static readonly SolidColorBrush ErrorBrush = new(Color.Parse("#FF3B30"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            AppNotificationType.Success => SuccessBrush,
            AppNotificationType.Warning => WarningBrush,
            AppNotificationType.Error => ErrorBrush,
            _ => InfoBrush
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

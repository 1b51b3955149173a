using Avalonia.Data.Converters;
using Avalonia.Media;
using TalriRia.Models;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует MessageStatus в цвет значка статуса сообщения:
/// Sending → серый, Sent → зелёный, Failed → красный.
/// </summary>
public class MessageStatusColorConverter : IValueConverter
{
    public static MessageStatusColorConverter Instance { get; } = new();

    private static readonly SolidColorBrush SendingBrush = new(Color.Parse("#8E8E93"));
    private static readonly SolidColorBrush SentBrush = new(Color.Parse("#34C759"));
    private static readonly SolidColorBrush FailedBrush = new(Color.Parse("#FF3B30"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            MessageStatus.Sent => SentBrush,
            MessageStatus.Failed => FailedBrush,
            _ => SendingBrush
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

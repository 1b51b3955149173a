using Avalonia.Data.Converters;
using TalriRia.Models;
using System;
using System.Globalization;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует MessageStatus в значок рядом с сообщением пользователя в чате:
/// Sending → «…», Sent → «✓», Failed → «!».
/// </summary>
public class MessageStatusIconConverter : IValueConverter
{
    public static MessageStatusIconConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            MessageStatus.Sending => "…",
            MessageStatus.Sent => "✓",
            MessageStatus.Failed => "!",
            _ => string.Empty
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

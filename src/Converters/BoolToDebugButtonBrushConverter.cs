using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TalriRia.Converters;

/// <summary>
/// Конвертирует bool в Brush для debug-кнопки.
/// true → активный фон (кнопка нажата), false → фон по умолчанию.
/// </summary>
public class BoolToDebugButtonBrushConverter : IValueConverter
{
    public static BoolToDebugButtonBrushConverter Instance { get; } = new();

    private static readonly SolidColorBrush ActiveBrush = new(Color.Parse("#50FADC51"));
    private static readonly SolidColorBrush InactiveBrush = new(Color.Parse("#30FFFFFF"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? ActiveBrush : InactiveBrush;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/*
 * Computes a Canvas height for a fixed 393-unit-wide layout that keeps the aspect of the area
 * bounds. The second value is the bounds Rect and the third the dynamic-crop flag.
 */
using Avalonia.Data.Converters;
using TalriRia.Services;
using System;
using System.Collections.Generic;

namespace TalriRia.Converters;

/// <summary>
/// Вычисляет высоту Canvas, чтобы заполнить AreaBounds:
/// высота Canvas = высота AreaBounds * 393 / ширина AreaBounds.
/// </summary>
public class CanvasFillHeightConverter : IMultiValueConverter
{
    private const double CanvasWidth = 393.0;
    static double _lastLogged = -1;

    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
    {
        // Если DynamicCrop не включён, возвращаем NaN чтобы Canvas автоматически заполнил область
        if (!(values.Count > 2 && values[2] is bool dynamicCrop && dynamicCrop))
            return double.NaN;

        if (values.Count > 1 && values[1] is Avalonia.Rect areaBounds)
        {
            // Bounds of 1 or less, or a missing Rect, yield NaN instead of dividing by a near-zero
            // width.
            if (areaBounds.Width > 1 && areaBounds.Height > 1)
            {
                // Height scales by 393 over the area width: bounds 786x1700 give 1700 * 393 / 786
                // = 850.
                double result = Math.Round(areaBounds.Height * CanvasWidth / areaBounds.Width);
                LogIfChanged(0, areaBounds, result);
                return result;
            }
        }
        return double.NaN;
    }

    private static void LogIfChanged(double min, Avalonia.Rect bounds, double result)
    {
        // The static last value is shared by every instance and starts at -1, so the first result
        // is logged and later ones only when they move by at least 1.
        if (Math.Abs(result - _lastLogged) < 1.0) return;
        _lastLogged = result;
        FileLogger.Instance.LogInfo(
            "CanvasFill",
            $"min={min:F0} areaBounds={bounds.Width:F0}x{bounds.Height:F0} -> canvasHeight={result:F0}");
    }

    public static readonly CanvasFillHeightConverter Instance = new();
}

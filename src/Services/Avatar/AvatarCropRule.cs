namespace TalriRia.Services.Avatar;

/// <summary>
/// Формат: Как выбранная часть картинки становится обработанным квадратом. Зачем: экран, выбор и
/// отправка должны поймать одну и ту же картинку. Не отвечает: Avalonia-рисунок и JPEG-кодек.
/// </summary>
public static class AvatarCropRule
{
    /// <summary>
    /// Zoom is held between 1 and this value. At zoom 1 the shorter side of the image just fills
    /// the circle.
    /// </summary>
    public const double MaxZoom = 5;
    public const double DoubleTapZoom = 2.5;
    public const double WheelStep = 1.15;

    public readonly record struct Rect(double Left, double Top, double Size);

    /// <summary>
    /// NaN becomes 1 and anything else is clamped to 1..MaxZoom, so every method below divides by a
    /// zoom of at least 1.
    /// </summary>
    public static double Zoom(double value) => double.IsNaN(value) ? 1 : Math.Clamp(value, 1, MaxZoom);

    /// <summary>На сколько пикселей экрана в персоне ложится один пиксель картинки.</summary>
    public static double Scale(int imageW, int imageH, double diameter, double zoom) =>
        diameter / Math.Min(imageW, imageH) * zoom;

    /// <summary>
    /// Формат: со сдвигом картинки от центра. Зачем: перетаскивание и кнопки не должны открывать
    /// пустое место в персоне. Как: картинка шире круга на разницу справа и слева, выше — сверху и
    /// снизу; полоска идёт от ужатого края до обрезанного.
    /// </summary>
    public static (double OffsetX, double OffsetY) ClampOffset(
        double offsetX, double offsetY, int imageW, int imageH, double diameter, double zoom)
    {
        // Zero or negative sizes give a centred picture instead of a division by zero.
        if (imageW <= 0 || imageH <= 0 || diameter <= 0) return (0, 0);
        var scale = Scale(imageW, imageH, diameter, Zoom(zoom));
        // Example: an 800x600 image in a 200 circle at zoom 1 gives scale 1/3 and width 266.7.
        // That is 33.3 of slack each side horizontally and none vertically, so vertical drag is
        // locked.
        var paddingX = Math.Max(0, (imageW * scale - diameter) / 2);
        var paddingY = Math.Max(0, (imageH * scale - diameter) / 2);
        return (Math.Clamp(offsetX, -paddingX, paddingX), Math.Clamp(offsetY, -paddingY, paddingY));
    }

    /// <summary>
    /// Формат: сдвиг и масштаб, когда картинку крутят колёсиком над точкой. Зачем: та точка под
    /// курсором не уезжает ни в какую сторону, как при крутой колёсике под Discord и Telegram. Как:
    /// расстояние до точки умножается на смену масштаба, потом держится в полоске.
    /// </summary>
    public static (double OffsetX, double OffsetY, double Zoom) ZoomAround(
        double offsetX, double offsetY, double zoom, double nextZoom,
        double pivotX, double pivotY, int imageW, int imageH, double diameter)
    {
        var oldZoom = Zoom(zoom);
        var newZoom = Zoom(nextZoom);
        // oldZoom is at least 1, so the ratio is always finite.
        var change = newZoom / oldZoom;
        // The pivot must be in the same frame as the offset. Then the image point under the pivot
        // lands back under it, and only the clamp below can shift it near the edges.
        var keptX = (offsetX - pivotX) * change + pivotX;
        var keptY = (offsetY - pivotY) * change + pivotY;
        var (limitedX, limitedY) = ClampOffset(keptX, keptY, imageW, imageH, diameter, newZoom);
        return (limitedX, limitedY, newZoom);
    }

    public static Rect CropRect(double offsetX, double offsetY, int imageW, int imageH,
        double diameter, double zoom)
    {
        if (imageW <= 0 || imageH <= 0 || diameter <= 0) return new Rect(0, 0, 0);
        var resolvedZoom = Zoom(zoom);
        var scale = Scale(imageW, imageH, diameter, resolvedZoom);
        var (limitedX, limitedY) = ClampOffset(offsetX, offsetY, imageW, imageH, diameter, resolvedZoom);
        // This is the square side in image pixels, which equals the shorter side divided by zoom.
        // Example: 800x600 at zoom 2 gives 300.
        var picked = Math.Min(diameter / scale, Math.Min(imageW, imageH));
        // Dividing by scale turns a screen shift into image pixels, and a positive offset moves
        // the crop left. Example: 800x600 at zoom 1 with offset 33.3 gives 400 - 100 - 300 = 0.
        // The clamp only absorbs rounding.
        var left = Math.Clamp(imageW / 2.0 - limitedX / scale - picked / 2.0, 0, imageW - picked);
        var top = Math.Clamp(imageH / 2.0 - limitedY / scale - picked / 2.0, 0, imageH - picked);
        return new Rect(left, top, picked);
    }
}

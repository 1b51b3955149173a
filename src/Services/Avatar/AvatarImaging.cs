/*
 * Turns a picked photo's bytes into an upright bitmap no larger than a pixel limit, then cuts a
 * square from it and encodes it as JPEG within a byte budget. LoadPicked decodes with a
 * power-of-two subsample from AvatarImageRule.SampleSize, and Normalize shrinks the result through
 * Reduce and redraws it through the EXIF orientation transform onto white. Reduce and Crop both go
 * through ResizeTo, which copies the area with Extract, halves it with linear sampling and
 * finishes with a Mitchell cubic resize. LoadPicked, EncodeJpeg and CanDecode turn exceptions into
 * null or false.
 */
using System;
using System.IO;
using SkiaSharp;

namespace TalriRia.Services.Avatar;

/// <summary>
/// Обрезка и сжатие фото SkiaSharp'ом (нативный слой Avalonia) с учётом EXIF-поворота.
/// </summary>
public static class AvatarImaging
{
    /// <summary>
    /// The returned bitmap is newly made by Normalize and is not disposed here, so the caller owns
    /// it.
    /// </summary>
    public static SKBitmap? LoadPicked(byte[] data, int maxPixel = AvatarImageRule.PickedMaxPixel)
    {
        try
        {
            // Null, empty or over-PickedMaxFileBytes (64 MiB) input is rejected before any codec
            // is created.
            if (data == null || data.Length == 0 || data.Length > AvatarImageRule.PickedMaxFileBytes)
                return null;

            using var stream = new SKMemoryStream(data);
            // SKCodec.Create gives null for data it does not recognise as an image.
            using var codec = SKCodec.Create(stream);
            if (codec == null) return null;

            var info = codec.Info;
            // Either side under MinPixel (32) rejects the photo.
            if (info.Width < AvatarImageRule.MinPixel || info.Height < AvatarImageRule.MinPixel)
                return null;

            // Сжимаем ещё на декоде (делитель — степень двойки)
            int sample = AvatarImageRule.SampleSize(info.Width, info.Height, maxPixel);
            // Example with maxPixel 2048 and an 8000×6000 photo: SampleSize gives 2, so the codec
            // decodes near 4000×3000, and Reduce later brings it to 2048×1536.
            var target = sample > 1
                ? codec.GetScaledDimensions(1f / sample)
                : new SKSizeI(info.Width, info.Height);
            // If subsampling would push a side under MinPixel, as with a very narrow panorama, the
            // full size is decoded instead.
            if (target.Width < AvatarImageRule.MinPixel || target.Height < AvatarImageRule.MinPixel)
                target = new SKSizeI(info.Width, info.Height);

            var scaled = new SKImageInfo(target.Width, target.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            var bitmap = new SKBitmap(scaled);
            // Pixels are decoded straight into the bitmap's buffer; incomplete or damaged input
            // still counts as usable.
            var r = codec.GetPixels(scaled, bitmap.GetPixels());
            if (r is not (SKCodecResult.Success or SKCodecResult.IncompleteInput or SKCodecResult.ErrorInInput))
            {
                bitmap.Dispose();
                // Any other result retries a full-size decode, which can yield null.
                bitmap = SKBitmap.Decode(codec, new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
            }
            if (bitmap == null) return null;

            // Normalize draws into a new bitmap, so the decoded one is disposed afterwards.
            using (bitmap)
                return Normalize(bitmap, codec.EncodedOrigin, maxPixel);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ужать кадр до maxPixel и применить EXIF-поворот.</summary>
    static SKBitmap Normalize(SKBitmap source, SKEncodedOrigin origin, int maxPixel)
    {
        // Reduce gives null when no shrink is needed, and then the source is drawn directly.
        using var reduced = Reduce(source, maxPixel);
        var bitmap = reduced ?? source;
        int w = bitmap.Width, h = bitmap.Height;
        // These four origins are quarter turns, so width and height swap; for example, 2048×1536
        // becomes 1536×2048.
        bool quarterTurn = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        int outW = quarterTurn ? h : w;
        int outH = quarterTurn ? w : h;

        var output = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(output);
        // White fill gives transparent areas a white background, since JPEG keeps no alpha.
        canvas.Clear(SKColors.White);

        // Each case maps stored pixels onto the upright output. For RightTop, a point (x, y) lands
        // at (outW − y, x), so (0, 0) goes to (1536, 0) and (2048, 1536) to (0, 2048). TopLeft and
        // unknown origins keep the identity.
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                canvas.Translate(outW, 0);
                canvas.Scale(-1, 1);
                break;
            case SKEncodedOrigin.BottomRight:
                canvas.Translate(outW, outH);
                canvas.RotateDegrees(180);
                break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Translate(0, outH);
                canvas.Scale(1, -1);
                break;
            case SKEncodedOrigin.LeftTop:
                canvas.RotateDegrees(90);
                canvas.Scale(1, -1);
                break;
            case SKEncodedOrigin.RightTop:
                canvas.Translate(outW, 0);
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom:
                canvas.Translate(outW, outH);
                canvas.RotateDegrees(-90);
                canvas.Scale(1, -1);
                break;
            case SKEncodedOrigin.LeftBottom:
                canvas.Translate(0, outH);
                canvas.RotateDegrees(-90);
                break;
        }
        using (var image = SKImage.FromBitmap(bitmap))
            canvas.DrawImage(image, 0, 0);
        canvas.Flush();
        return output;
    }

    /// <summary>
    /// Returns a new proportional bitmap from AvatarImageRule.Fit, or null when the size already
    /// fits.
    /// </summary>
    static SKBitmap? Reduce(SKBitmap source, int maxPixel)
    {
        var (w, h) = AvatarImageRule.Fit(source.Width, source.Height, maxPixel);
        if (w == source.Width && h == source.Height) return null;
        return ResizeTo(source, new SKRectI(0, 0, source.Width, source.Height), w, h);
    }

    /// <summary>Вырезка области, ступенчатое уменьшение вдвое и финальный бикубический ресайз.</summary>
    static SKBitmap ResizeTo(SKBitmap source, SKRectI area, int w, int h)
    {
        // Extract always makes a copy, so every intermediate window can be disposed without
        // touching the source.
        var window = Extract(source, area);
        // Halving runs while both sides are at least double the target, and Math.Max stops it from
        // undershooting. A 1536 square aimed at 256 goes 1536→768→384, then the cubic pass brings
        // it to 256.
        while (window.Width >= w * 2 && window.Height >= h * 2)
        {
            var halved = Draw(window, Math.Max(w, window.Width / 2), Math.Max(h, window.Height / 2),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
            window.Dispose();
            window = halved;
        }
        // An exact size after halving skips the cubic pass.
        if (window.Width == w && window.Height == h) return window;
        var resized = Draw(window, w, h, new SKSamplingOptions(SKCubicResampler.Mitchell));
        window.Dispose();
        return resized;
    }

    static SKBitmap Extract(SKBitmap source, SKRectI area)
    {
        var crop = new SKBitmap(new SKImageInfo(area.Width, area.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(crop);
        canvas.Clear(SKColors.White);
        using var image = SKImage.FromBitmap(source);
        // Source and destination rectangles are the same size, so nearest sampling copies pixels
        // one to one.
        canvas.DrawImage(image, SKRect.Create(area.Left, area.Top, area.Width, area.Height),
            SKRect.Create(0, 0, area.Width, area.Height),
            new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None), null);
        canvas.Flush();
        return crop;
    }

    static SKBitmap Draw(SKBitmap source, int w, int h, SKSamplingOptions sampling)
    {
        var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var image = SKImage.FromBitmap(source);
        // The whole source is stretched to w×h, so callers must pass sizes that keep the aspect
        // ratio.
        canvas.DrawImage(image, SKRect.Create(0, 0, source.Width, source.Height),
            SKRect.Create(0, 0, w, h), sampling, null);
        canvas.Flush();
        return bitmap;
    }

    /// <summary>
    /// Rect is in source pixels. It is rounded, capped at the shorter side and clamped inside the
    /// image. For example, on 2048×1536, Left 1900, Top −10 and Size 400 become x 1648, y 0 and
    /// size 400, and the result is scaled to side×side.
    /// </summary>
    public static SKBitmap? Crop(SKBitmap source, AvatarCropRule.Rect rect, int side)
    {
        if (rect.Size <= 0 || side <= 0) return null;
        int x = (int)Math.Round(rect.Left);
        int y = (int)Math.Round(rect.Top);
        int size = (int)Math.Round(rect.Size);
        size = Math.Min(size, Math.Min(source.Width, source.Height));
        x = Math.Clamp(x, 0, source.Width - size);
        y = Math.Clamp(y, 0, source.Height - size);
        // Rounding a tiny rect size down to 0 ends here.
        if (size <= 0) return null;
        return ResizeTo(source, new SKRectI(x, y, x + size, y + size), side, side);
    }

    public static byte[]? EncodeJpeg(SKBitmap bitmap, int quality)
    {
        try
        {
            using var image = SKImage.FromBitmap(bitmap);
            // Encode can return null, and then the method returns null.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            return data?.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Перебор качества: JPEG ≤ TargetBytes, но не больше maxBytes;
    /// если и минимальное не лезет — null.</summary>
    public static byte[]? EncodeForUpload(SKBitmap square, int maxBytes)
        => AvatarImageRule.Jpeg(maxBytes, quality => EncodeJpeg(square, quality));

    public static bool CanDecode(byte[] data)
    {
        try
        {
            using var stream = new SKMemoryStream(data);
            using var codec = SKCodec.Create(stream);
            // True only when a codec recognises the data and reports a positive size; no pixels
            // are decoded.
            return codec is { Info.Width: > 0, Info.Height: > 0 };
        }
        catch
        {
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TalriRia.Services;

/// <summary>
/// Resamples bundled logos with a high-quality separable Lanczos filter
/// (gamma-correct, premultiplied, radius scaling for downsampling) and caches
/// both the decoded source pixels and the resampled bitmaps.
/// </summary>
public static class LogoResampler
{
    public const string AppLogoUri = "avares://TalriRia/Assets/icons/app_icon.png";
    private static readonly object Gate = new();
    private static readonly Dictionary<(string Uri, int Px), WriteableBitmap> Cache = new();
    private static readonly Dictionary<string, (byte[] Pixels, int N, PixelFormat Format)> Sources = new();
    private const int CacheLimit = 48;

    /// <summary>The app logo resampled to px×px from the embedded master.</summary>
    public static WriteableBitmap? GetAppLogo(int px) => GetLogo(AppLogoUri, px);

    /// <summary>Resamples any bundled logo the same way, cached per (uri, px).</summary>
    public static WriteableBitmap? GetLogo(string sourceUri, int px)
    {
        if (px <= 0) return null;
        lock (Gate)
        {
            if (Cache.TryGetValue((sourceUri, px), out var hit)) return hit;
            try
            {
                var (srcBgra, n, srcFormat) = LoadSource(sourceUri);
                var resampled = ResamplePremul(srcBgra, n, px);
                // The output format follows the source asset, so the channel
                // order of the resampled pixels matches the bitmap.
                var wb = new WriteableBitmap(
                    new PixelSize(px, px), new Vector(96, 96), srcFormat, AlphaFormat.Premul);
                using (var fb = wb.Lock())
                    for (var y = 0; y < px; y++)
                        Marshal.Copy(resampled, y * px * 4,
                                     fb.Address + y * fb.RowBytes, px * 4);
                if (Cache.Count >= CacheLimit) Cache.Clear();
                Cache[(sourceUri, px)] = wb;
                return wb;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("LogoResampler", $"Failed to resample logo to {px}px", ex);
                return null;
            }
        }
    }

    /// <summary>Saves the app logo resampled to px×px as a PNG file.</summary>
    public static bool SaveAppLogoPng(int px, string path) => SaveLogoPng(AppLogoUri, px, path);

    /// <summary>Saves a bundled logo resampled to px×px as a PNG file.</summary>
    public static bool SaveLogoPng(string sourceUri, int px, string path)
    {
        var logo = GetLogo(sourceUri, px);
        if (logo is null) return false;
        try { logo.Save(path); return true; }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("LogoResampler", $"Failed to save logo {px}px", ex);
            return false;
        }
    }

    /// <summary>Source master → straight top-down rows in the asset's own
    /// pixel format. Decoded once and cached.</summary>
    private static (byte[] Pixels, int N, PixelFormat Format) LoadSource(string uri)
    {
        if (Sources.TryGetValue(uri, out var cached)) return cached;
        using var stream = AssetLoader.Open(new Uri(uri));
        using var src = WriteableBitmap.Decode(stream);
        using var fb = src.Lock();
        var n = fb.Size.Width;                 // square master
        var pixels = new byte[n * n * 4];
        for (var y = 0; y < n; y++)
            Marshal.Copy(fb.Address + y * fb.RowBytes, pixels, y * n * 4, n * 4);
        // Keep the actual format so the resampled bitmap uses the same
        // channel order as the source.
        return Sources[uri] = (pixels, n, fb.Format);
    }

    // ── gamma-correct premultiplied Lanczos resample ──────────────────────────
    // sRGB→linear lookup table so the decode runs at LUT cost, not per-pixel
    // Math.Pow.
    private static float[]? _toLinear;
    private const int LinLutSize = 4096;

    public static byte[] ResamplePremul(byte[] src /*straight channels, n×n*/, int n, int px)
    {
        var toLin = _toLinear ?? (_toLinear = BuildToLinear());
        // 1. decode straight channels → premult linear float [0,1]
        var lin = new float[n * n * 4];
        for (var i = 0; i < n * n * 4; i += 4)
        {
            var a = src[i + 3];
            if (a == 0) continue;      // fully transparent → zeros, saves LUT work
            var A = a / 255f;
            for (var c = 0; c < 3; c++)
            {
                var s = Math.Min(1f, (float)src[i + c] / a);   // defensive clamp
                lin[i + c] = toLin[(int)(s * (LinLutSize - 1) + 0.5f)] * A;
            }
            lin[i + 3] = A;
        }
        var filtered = Lanczos(lin, n, px);
        // 2. linear → premultiplied sRGB + clamp
        var nn = px * px * 4;
        var outF = new float[nn];
        for (var i = 0; i < nn; i += 4)
        {
            var A = Math.Clamp(filtered[i + 3], 0f, 1f);
            if (A <= 1e-6f) continue;
            for (var c = 0; c < 3; c++)
            {
                var s = Math.Clamp(filtered[i + c] / A, 0f, 1f);
                outF[i + c] = ToSrgb(s) * A * 255f;
            }
            outF[i + 3] = A * 255f;
        }
        // 3. unsharp mask restores detail lost by downsampling (skip tiny sizes
        //    where it only adds noise).
        if (px >= 8) Unsharp(outF, px, px >= 40 ? 0.8 : 0.6, 0.9f);
        // 4. pack → 8-bit premult + enforce premult invariant per pixel
        var result = new byte[nn];
        for (var i = 0; i < nn; i += 4)
        {
            var A = ClampByte(outF[i + 3]);
            result[i]     = Math.Min(ClampByte(outF[i]),     A);
            result[i + 1] = Math.Min(ClampByte(outF[i + 1]), A);
            result[i + 2] = Math.Min(ClampByte(outF[i + 2]), A);
            result[i + 3] = A;
        }
        return result;
    }

    private static float[] BuildToLinear()
    {
        var lut = new float[LinLutSize];
        for (var i = 0; i < LinLutSize; i++)
        {
            double c = i / (double)(LinLutSize - 1);
            lut[i] = (float)(c <= 0.04045
                ? c / 12.92
                : Math.Pow((c + 0.055) / 1.055, 2.4));
        }
        return lut;
    }

    private static float ToSrgb(float v) => v <= 0.0031308f
        ? v * 12.92f
        : (float)(1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055);

    private static byte ClampByte(float v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);

    // ── Lanczos separable filter, radius scales with downsample ratio ─────────
    private static float[] Lanczos(float[] src, int n, int px)
    {
        var (idx, wts) = Weights(n, px);
        // rows (n×n → n×px)
        var tmp = new float[px * n * 4];
        for (var y = 0; y < n; y++)
        {
            var rowBase = y * n * 4;
            for (var x = 0; x < px; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                var ii = idx[x]; var ww = wts[x];
                for (var k = 0; k < ii.Length; k++)
                {
                    var s = rowBase + ii[k] * 4;
                    float w = ww[k];
                    r += src[s] * w; g += src[s + 1] * w; b += src[s + 2] * w; a += src[s + 3] * w;
                }
                var o = (y * px + x) * 4;
                tmp[o] = r; tmp[o + 1] = g; tmp[o + 2] = b; tmp[o + 3] = a;
            }
        }
        // cols (n×px → px×px)
        var outF = new float[px * px * 4];
        for (var yy = 0; yy < px; yy++)
        {
            var ii = idx[yy]; var ww = wts[yy];
            for (var x = 0; x < px; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                for (var k = 0; k < ii.Length; k++)
                {
                    var s = (ii[k] * px + x) * 4;
                    float w = ww[k];
                    r += tmp[s] * w; g += tmp[s + 1] * w; b += tmp[s + 2] * w; a += tmp[s + 3] * w;
                }
                var o = (yy * px + x) * 4;
                outF[o] = r; outF[o + 1] = g; outF[o + 2] = b; outF[o + 3] = a;
            }
        }
        return outF;
    }

    private static (int[][] Idx, float[][] Weights) Weights(int n, int px)
    {
        double ratio = (double)n / px;
        double scale = Math.Max(1.0, ratio);   // expand support when downsampling
        double support = 3 * scale;            // Lanczos-3
        var idx = new int[px][]; var wts = new float[px][];
        for (var x = 0; x < px; x++)
        {
            double center = (x + 0.5) * ratio;
            int l = Math.Max(0, (int)Math.Floor(center - support));
            int r = Math.Min(n - 1, (int)Math.Ceiling(center + support));
            var ii = new int[r - l + 1]; var raw = new double[ii.Length];
            double sum = 0;
            for (var k = l; k <= r; k++)
            {
                double w = LanczosKernel((k + 0.5 - center) / scale, 3);
                ii[k - l] = k; raw[k - l] = w; sum += w;
            }
            var norm = new float[raw.Length];
            for (var k = 0; k < raw.Length; k++) norm[k] = (float)(raw[k] / sum); // renormalize at clamps
            idx[x] = ii; wts[x] = norm;
        }
        return (idx, wts);
    }

    private static double LanczosKernel(double x, double a)
    {
        if (x == 0) return 1;
        if (Math.Abs(x) >= a) return 0;
        var pix = Math.PI * x;
        return a * Math.Sin(pix) * Math.Sin(pix / a) / (pix * pix);
    }

    // ── unsharp mask: separable Gaussian, premultiplied channels ──────────────
    private static void Unsharp(float[] img, int px, double sigma, float amount)
    {
        int rad = (int)Math.Ceiling(sigma * 3);
        var kernel = new float[2 * rad + 1]; double sum = 0;
        for (var k = -rad; k <= rad; k++)
        {
            var v = Math.Exp(-(k * k) / (2 * sigma * sigma));
            kernel[k + rad] = (float)v; sum += v;
        }
        for (var k = 0; k < kernel.Length; k++) kernel[k] = (float)(kernel[k] / sum);
        var nn = px * px * 4;
        var tmp = new float[nn];
        var blur = new float[nn];
        for (var y = 0; y < px; y++)          // horizontal pass
            for (var x = 0; x < px; x++)
                for (var c = 0; c < 4; c++)
                {
                    float s = 0;
                    for (var k = -rad; k <= rad; k++)
                        s += img[(y * px + Math.Clamp(x + k, 0, px - 1)) * 4 + c] * kernel[k + rad];
                    tmp[(y * px + x) * 4 + c] = s;
                }
        for (var y = 0; y < px; y++)          // vertical pass
            for (var x = 0; x < px; x++)
                for (var c = 0; c < 4; c++)
                {
                    float s = 0;
                    for (var k = -rad; k <= rad; k++)
                        s += tmp[(Math.Clamp(y + k, 0, px - 1) * px + x) * 4 + c] * kernel[k + rad];
                    blur[(y * px + x) * 4 + c] = s;
                }
        for (var i = 0; i < nn; i++)
            img[i] += amount * (img[i] - blur[i]);   // sharp + amount*(sharp-blur)
    }
}

/*
 * Supplies the avatar sheet's UI strings, each looked up by key in EmailTextOverrides with a
 * built-in Russian fallback, and AvatarImageRule holds the size and byte limits plus the pure
 * arithmetic that AvatarImaging relies on. Text properties call T on every read, so overrides
 * loaded later still take effect. The rule methods cover subsample choice, aspect-preserving fit
 * and the JPEG quality search.
 */
using System;
using System.Collections.Generic;
using TalriRia.Services.Email;

namespace TalriRia.Services.Avatar;

/// <summary>
/// Тексты окна аватара: серверные переопределения с запасными строками.
/// </summary>
public static class AvatarTexts
{
    static string T(string key, string fallback) => EmailTextOverrides.Get(key, fallback);

    public static string SheetTitle => T("profile_avatar_title", "Фото профиля");
    public static string SheetHint => T("profile_avatar_hint",
        "Одно фото на всех ваших устройствах с этой почтой");
    public static string PickFile => T("profile_avatar_file", "Выбрать файл…");
    public static string PickerTitle => T("profile_avatar_picker_title", "Фото профиля");
    public static string Remove => T("profile_avatar_remove", "Убрать фото");
    public static string Cancel => T("profile_avatar_cancel", "Отмена");
    public static string Done => T("profile_avatar_done", "Готово");
    public static string CropHint => T("profile_avatar_crop_hint_desktop",
        "Перетащите фото мышью, колесо — увеличить");
    public static string FailNetwork => T("profile_avatar_fail_network",
        "Нет связи с сервером. Попробуйте ещё раз");
    public static string FailUnavailable => T("profile_avatar_fail_unavailable",
        "Сейчас недоступно, попробуйте позже");
    public static string FailOpen => T("profile_avatar_fail_open",
        "Не получилось открыть это фото. Выберите другое");
    public static string FailRemove => T("profile_avatar_fail_remove",
        "Не получилось убрать фото. Попробуйте ещё раз");
    public static string Badge => T("profile_avatar_badge", "Изменить фото профиля");
}

/// <summary>
/// Без Avalonia — чистая математика размеров и сжатия аватара.
/// </summary>
public static class AvatarImageRule
{
    public const int DefaultSide = 256;
    public const int MinSide = 96;
    public const int MaxSide = 512;
    /// <summary>
    /// TargetBytes is the soft goal that ends the quality search early; maxBytes is the hard limit.
    /// </summary>
    public const int TargetBytes = 28 * 1024;
    public const int StoredMaxBytes = 1_100_000;
    public const int PickedMaxPixel = 2048;
    public const int MinPixel = 32;
    /// <summary>
    /// 64 MiB raw file cap checked in LoadPicked before decoding.
    /// </summary>
    public const long PickedMaxFileBytes = 64L * 1024 * 1024;

    /// <summary>Сервер без side: 256; в пределах 96..512.</summary>
    public static int Side(int? raw) => Math.Clamp(raw ?? DefaultSide, MinSide, MaxSide);

    /// <summary>Без max_kb: 300 КБ; в пределах 20..1024 КБ.</summary>
    public static int MaxBytes(int? maxKb) => Math.Clamp(maxKb ?? 300, 20, 1024) * 1024;

    /// <summary>
    /// Tries Qualities from high to low and keeps the last successful encoding. It stops at the
    /// first one within min(TargetBytes, maxBytes). For example, with maxBytes 300 KiB, q82 at 40
    /// KiB goes on and q72 at 25 KiB stops. If nothing meets the target, the lowest-quality output
    /// is returned only when it fits maxBytes.
    /// </summary>
    public static byte[]? Jpeg(int maxBytes, Func<int, byte[]?> encode)
    {
        byte[]? best = null;
        foreach (int q in Qualities)
        {
            var encoded = encode(q);
            if (encoded == null) continue;
            best = encoded;
            if (encoded.Length <= Math.Min(TargetBytes, maxBytes)) break;
        }
        return best == null || best.Length > maxBytes ? null : best;
    }

    /// <summary>Делитель — степень двойки, после которого длинная сторона не меньше maxPixel.</summary>
    public static int SampleSize(int width, int height, int maxPixel = PickedMaxPixel)
    {
        int sample = 1;
        int long_ = Math.Max(width, height);
        // Example: 8000 with maxPixel 2048 halves once to 4000 (sample 2), then stops because 2000
        // < 2048.
        while (long_ / 2 >= maxPixel)
        {
            long_ /= 2;
            sample *= 2;
        }
        return sample;
    }

    /// <summary>Вписать в maxPixel по длинной стороне с сохранением пропорций.</summary>
    public static (int W, int H) Fit(int width, int height, int maxPixel = PickedMaxPixel)
    {
        int longest = Math.Max(width, height);
        // Sizes already within maxPixel, or non-positive, are returned unchanged.
        if (longest <= maxPixel || longest <= 0) return (width, height);
        // Example: 4000×3000 into 2048 gives scale 0.512 and 2048×1536; Math.Max keeps thin sides
        // at least 1.
        double scale = maxPixel / (double)longest;
        return (
            Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// Checks only the JPEG start-of-image marker, FF D8, and requires at least 4 bytes.
    /// </summary>
    public static bool LooksLikeJpeg(byte[] data) =>
        data != null && data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8;

    /// <summary>
    /// Descending order is required, because Jpeg stops at the first quality small enough.
    /// </summary>
    public static readonly IReadOnlyList<int> Qualities = [82, 72, 62, 50, 38, 28];
}

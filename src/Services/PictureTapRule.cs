/*
 * Timing constants and pure decisions for the home picture tap: ignoring quick repeat taps,
 * working out subscription access from live or cached data, and gating the hint animation.
 */
using System.Collections.Generic;

namespace TalriRia.Services;

// Правила нажатия на вывеску.
public static class PictureTapRule
{
    /// <summary>
    /// Values ending in Ms are milliseconds.
    /// </summary>
    public const long RepeatGuardMs = 700;
    public const double PressScale = 0.97;
    public const long PressMs = 120;
    public const long HintPauseMs = 2600;
    public const double HintScale = 1.035;
    public const long HintUpMs = 450;
    public const long HintDownMs = 600;
    public const long HintSettleMs = 200;

    // Повтор в пределах RepeatGuardMs не считается новым касанием.
    public static bool TapCounts(long sinceLastMs) => sinceLastMs > RepeatGuardMs;

    // Есть ли подписка: живой признак → кэш → тип живой кнопки → тип кнопки из кэша.
    // null — неизвестно.
    public static bool? HasAccess(bool? liveSubActive, bool? cachedSubActive,
        string? liveBtnType, string? cachedBtnType)
    {
        // Each source is consulted only when the one before it is null, so a live false overrides
        // a cached true.
        if (liveSubActive != null) return liveSubActive;
        if (cachedSubActive != null) return cachedSubActive;
        // An empty button type counts as absent; any non-empty type other than payment or exp is
        // taken as access.
        if (!string.IsNullOrEmpty(liveBtnType)) return !NoAccessButtons.Contains(liveBtnType);
        if (!string.IsNullOrEmpty(cachedBtnType)) return !NoAccessButtons.Contains(cachedBtnType);
        return null;
    }

    private static readonly HashSet<string> NoAccessButtons = new() { "payment", "exp" };

    // Намёк-покачивание: рычаги разрешают, нажатие не выучено, анимации
    // не урезаны, переключатель доступен и VPN выключен.
    public static bool HintActive(PictureTapLevers levers, bool hasAccess,
        bool learned, bool reduceMotion, bool switchEnabled, bool vpnOn) =>
        levers.HintFor(hasAccess) && !learned && !reduceMotion && switchEnabled && !vpnOn;
}

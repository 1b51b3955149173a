/*
 * Holds the four server switches for the home picture tap and derives whether tap and hint are
 * allowed for a user with or without a subscription.
 */
using System.Text.Json;

namespace TalriRia.Services;

// Четыре рычага нажатия на вывеску (флаги ответа /main): выключить нажатие,
// выключить намёк, выключить нажатие без подписки, включить намёк без подписки.
public sealed record PictureTapLevers(
    bool TapOff = false, bool HintOff = false, bool TapNosubOff = false, bool HintNosubOn = false)
{
    public bool Tap => !TapOff;
    /// <summary>
    /// Turning the tap off also turns the hint off.
    /// </summary>
    public bool Hint => Tap && !HintOff;

    /// <summary>
    /// With default levers a user without access may tap but sees no hint, because HintNosubOn
    /// starts false.
    /// </summary>
    public bool TapFor(bool hasAccess) => Tap && (hasAccess || !TapNosubOff);
    public bool HintFor(bool hasAccess) => Hint && TapFor(hasAccess) && (hasAccess || HintNosubOn);

    // Из набора флагов /main: false у первых трёх и true у последнего — рычаг включён.
    public static PictureTapLevers Of(JsonElement? tap, JsonElement? hint,
        JsonElement? tapNosub, JsonElement? hintNosub) => new(
            tap is { ValueKind: JsonValueKind.False },
            hint is { ValueKind: JsonValueKind.False },
            tapNosub is { ValueKind: JsonValueKind.False },
            hintNosub is { ValueKind: JsonValueKind.True });

    /// <summary>
    /// A missing /main response yields default levers: tapping enabled, hint only for subscribers.
    /// </summary>
    public static PictureTapLevers Of(VpnApi.MainData? main) =>
        main is null ? new() : Of(main.PictureTap, main.PictureTapHint, main.PictureTapNosub, main.PictureTapHintNosub);

    // Значение флага в ответе /main; не логическое значение — null.
    public static bool? Flag(JsonElement? element) => element?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}

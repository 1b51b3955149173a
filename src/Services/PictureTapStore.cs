/*
 * Persists the last server lever values and the learned flag through an IPictureTapFlags backend,
 * so the levers can be rebuilt from memory on a launch without connection.
 */
using System.Collections.Generic;

namespace TalriRia.Services;

// Память вывески между запусками: значения рычагов (для запуска без связи)
// и выучено ли нажатие.
public sealed class PictureTapStore
{
    public const string KeyTapOff = "tap_off";
    public const string KeyHintOff = "hint_off";
    public const string KeyTapNosubOff = "tap_nosub_off";
    public const string KeyHintNosubOn = "hint_nosub_on";
    public const string KeyLearned = "tap_learned";

    private readonly IPictureTapFlags _flags;

    public PictureTapStore(IPictureTapFlags flags) => _flags = flags;

    // Запомнить свежие значения с /main; пришло то же, что лежит, — не трогать.
    public void Remember(PictureTapLevers? fresh)
    {
        // Record equality compares all four flags, so an unchanged set causes no write; otherwise
        // all four keys go out in one Put.
        if (fresh == null || fresh == Levers()) return;
        _flags.Put(new Dictionary<string, bool>
        {
            [KeyTapOff] = fresh.TapOff,
            [KeyHintOff] = fresh.HintOff,
            [KeyTapNosubOff] = fresh.TapNosubOff,
            [KeyHintNosubOn] = fresh.HintNosubOn
        });
    }

    // Значения рычагов из памяти.
    public PictureTapLevers Levers() => new(
        _flags.Get(KeyTapOff), _flags.Get(KeyHintOff),
        _flags.Get(KeyTapNosubOff), _flags.Get(KeyHintNosubOn));

    public bool Learned => _flags.Get(KeyLearned);

    public void MarkLearned()
    {
        // Learned is only ever set to true, and it is written once; nothing in this class resets
        // it.
        if (!Learned) _flags.Put(new Dictionary<string, bool> { [KeyLearned] = true });
    }
}

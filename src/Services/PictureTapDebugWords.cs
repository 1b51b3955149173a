using System.Collections.Generic;
using System.Linq;

namespace TalriRia.Services;

/// Debug-launch words: the lever set plus the single-run FRESH and SHOWON words.
public static class PictureTapDebugWords
{
    /// The lever words; any one of them present turns on the lever override.
    private static readonly string[] LeverWords =
        { "on", "off", "nohint", "nosuboff", "hintnosub" };

    /// Splits the raw launch text into a set of trimmed, lowercased words.
    public static IReadOnlySet<string> Parse(string? raw) =>
        (raw ?? "").Split(new[] { ',', ' ', '\n', '\r', '\t' },
                System.StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim().ToLowerInvariant())
            .Where(w => w.Length > 0)
            .ToHashSet();

    /// Lever override, or null when no lever word is present.
    public static PictureTapLevers? Levers(IReadOnlySet<string> words) =>
        LeverWords.Any(words.Contains)
            ? new PictureTapLevers(words.Contains("off"), words.Contains("nohint"),
                words.Contains("nosuboff"), words.Contains("hintnosub"))
            : null;

    /// True when the FRESH word is present.
    public static bool Fresh(IReadOnlySet<string> words) => words.Contains("fresh");

    /// True when the SHOWON word is present.
    public static bool ShowOn(IReadOnlySet<string> words) => words.Contains("showon");
}

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TalriRia.Services.ClientEnvironment;

/// <summary>The client environment block. Pure policy: an allow-list of value shapes per key,
/// control characters and whitespace runs flattened, hard per field caps, a catalog gated app
/// list, a hard byte ceiling that drops keys from the end, and an independent OFF gate.</summary>
public static class ClientEnv
{
    /// <summary>
    /// This is measured as the UTF-8 byte count of the compact JSON text, not as a character count.
    /// </summary>
    public const int MaxBytes = 2000;
    private const int MaxLanguages = 8;
    private const int MaxLayouts = 8;
    private const int MaxAntivirus = 3;

    private static readonly HashSet<string> Kinds = ["laptop", "desktop", "vm"];
    private static readonly HashSet<string> Connections = ["wifi", "eth", "cell", "other", "none"];
    private static readonly HashSet<string> Archs = ["x64", "arm64", "x86"];
    private static readonly HashSet<string> Channels = ["release", "test", "debug"];
    private static readonly Regex LocaleRx = new(
        @"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8}){0,3}$", RegexOptions.CultureInvariant);

    /// <summary>An OFF field: true when it is present and JSON true, in which case nothing
    /// environment related ships at all.</summary>
    public static bool IsOff(JsonElement? field)
        => field is { ValueKind: JsonValueKind.True };

    /// <summary>Transfer policy for a send, given the off gate answer: OFF means ship
    /// nothing at all; otherwise the built block when it is non-empty, and nothing when
    /// building it fails.</summary>
    public static JsonObject? ForRequest(bool off, Func<JsonObject> build)
    {
        // OFF is checked before build runs, so no probe work happens when the gate is set.
        if (off) return null;
        try
        {
            var block = build();
            // An empty block, including the one Compose returns when nothing fits, ships as
            // nothing rather than as "{}".
            return block.Count > 0 ? block : null;
        }
        catch { return null; }
    }

    /// <summary>Compose the block from raw probe values, applying the whole policy. Apps,
    /// the default browser and antivirus names are only added with <paramref name="withApps"/>;
    /// apps are sorted ordinally.</summary>
    public static JsonObject Compose(Raw raw, bool withApps = true,
                                     int maxBytes = MaxBytes)
    {
        // "os" goes in first because the ceiling trims from the end and never removes the last
        // key, so key order here sets the drop priority.
        var o = new JsonObject { ["os"] = "windows" };
        if (raw.OsMajor is "10" or "11") o["osv"] = raw.OsMajor;
        if (raw.Build is not null
            && Regex.IsMatch(raw.Build, @"^\d{4,6}(\.\d{1,6})?$")) o["build"] = raw.Build;
        if (raw.DisplayVersion is not null
            && Regex.IsMatch(raw.DisplayVersion, @"^[0-9A-Za-z]{2,8}$")) o["dver"] = raw.DisplayVersion;
        if (raw.Edition is not null
            && Regex.IsMatch(raw.Edition, "^[A-Za-z]{2,32}$")) o["ed"] = raw.Edition;
        Set(o, "arch", raw.Arch, Archs);
        Add(o, "langs", Locales(raw.Languages, MaxLanguages));
        Add(o, "kbd", Locales(raw.Layouts, MaxLayouts));
        var fmt = Locales(new[] { raw.Format ?? "" }, 1).FirstOrDefault();
        if (fmt is not null) o["fmt"] = fmt;
        Str(o, "tz", raw.TimeZone, 64);
        if (raw.Region is not null
            && Regex.IsMatch(raw.Region, "^[A-Za-z]{2}$"))
            o["region"] = raw.Region.ToUpperInvariant();
        if (raw.Hour24 is { } h24) o["h24"] = h24;
        // Each part is cleaned separately and missing parts are skipped. If both are missing the
        // join is empty and Str adds no key. 40 + 1 + 60 = 101, so a long model is cut to fit 90.
        Str(o, "dev", string.Join(" ", new[] { Clean(raw.Manufacturer, 40),
                                              Clean(raw.Model, 60) }.Where(s => s is not null)), 90);
        Set(o, "kind", raw.Kind, Kinds);
        Str(o, "cpu", raw.Cpu, 64);
        // Unset counts default to 0 and fall below the range of 1 to max. Out-of-range values are
        // dropped, not clamped.
        Num(o, "cores", raw.Cores, 1024);
        Num(o, "ram", raw.RamMb, 16777216);
        // Both dimensions must be in range, otherwise no "scr" key is written at all.
        if (raw.ScreenWidth is >= 1 and <= 99999 && raw.ScreenHeight is >= 1 and <= 99999)
            o["scr"] = $"{raw.ScreenWidth}x{raw.ScreenHeight}";
        Num(o, "scale", raw.ScalePercent, 1000);
        Num(o, "mons", raw.Monitors, 32);
        Set(o, "conn", raw.Connection, Connections);
        if (raw.PublicIPv6) o["v6"] = true;
        if (raw.OtherVpn) o["ovpn"] = true;
        if (raw.WebView is not null
            && Regex.IsMatch(raw.WebView, @"^\d{1,4}(\.\d{1,6}){1,3}$")) o["wv"] = raw.WebView;
        if (raw.Dark is { } dark) o["dark"] = dark;
        Set(o, "ch", raw.Channel, Channels);
        if (withApps)
        {
            // Apps are added late, so they are among the first keys the ceiling drops. Sorting
            // ordinally makes the same app set serialise identically whatever order the probe
            // reported.
            Add(o, "apps", raw.Apps.Where(ProductCatalog.IsKnownId).Distinct()
                    .OrderBy(a => a, StringComparer.Ordinal));
            if (raw.DefaultBrowser is not null && ProductCatalog.IsKnownId(raw.DefaultBrowser))
                o["defbr"] = raw.DefaultBrowser;
            Add(o, "av",
                raw.Antivirus.Select(a => Clean(a, 40)).OfType<string>().Distinct().Take(MaxAntivirus));
        }

        // Caps hold; the byte ceiling drops the last added keys first until the block fits.
        while (o.Count > 1 && Size(o) > maxBytes) o.Remove(o.Last().Key);
        // Only "os" survives the loop above, so an empty object comes back only when even that
        // alone exceeds maxBytes. ForRequest then sends nothing.
        return Size(o) <= maxBytes ? o : new JsonObject();
    }

    public static int Size(JsonObject block) => Encoding.UTF8.GetByteCount(block.ToJsonString());

    /// <summary>Normalised shape-passing locales, deduplicated case insensitively with order
    /// kept, so repeats do not crowd genuinely different languages out of the cap.</summary>
    private static IEnumerable<string> Locales(IEnumerable<string> values, int max)
        => values.Select(v => (v ?? "").Trim())
                 // Anything from a BCP 47 "-u-" extension on is dropped, so
                 // "fr-CH-u-kbdbepo-hex" and "fr-CH-u-kbdfrank-hex" both blur to fr-CH.
                 .Select(v => v.Split("-u-")[0])
                 .Where(v => v.Length <= 24 && LocaleRx.IsMatch(v))
                 .Distinct(StringComparer.OrdinalIgnoreCase).Take(max);

    /// <summary>User derived label text: control characters and newlines flattened, then
    /// whitespace runs collapsed; null when nothing meaningful remains.</summary>
    public static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var sb = new StringBuilder(value.Length);
        // Control characters become spaces first, so "a\nb" ends up as "a b" instead of "ab".
        foreach (var c in value) sb.Append(char.IsControl(c) ? ' ' : c);
        var flat = Regex.Replace(sb.ToString(), "\\s+", " ").Trim();
        if (flat.Length == 0) return null;
        // TrimEnd removes a space left at the cut point. The result cannot become empty, because
        // flat starts with a non-space character.
        return flat.Length <= max ? flat : flat[..max].TrimEnd();
    }

    private static void Str(JsonObject o, string key, string? value, int max)
    {
        var c = Clean(value, max);
        if (c is not null) o[key] = c;
    }

    private static void Set(JsonObject o, string key, string? value, HashSet<string> allowed)
    {
        if (value is not null && allowed.Contains(value)) o[key] = value;
    }

    private static void Num(JsonObject o, string key, long value, long max)
    {
        if (value >= 1 && value <= max) o[key] = value;
    }

    private static void Add(JsonObject o, string key, IEnumerable<string> values)
    {
        var arr = new JsonArray(values.Select(v => (JsonNode?)v).ToArray());
        if (arr.Count > 0) o[key] = arr;
    }

    /// <summary>Raw probe output, all optional, projected by <see cref="Compose"/>.</summary>
    public sealed record Raw
    {
        public string? OsMajor { get; init; }
        public string? Build { get; init; }
        public string? DisplayVersion { get; init; }
        public string? Edition { get; init; }
        public string? Arch { get; init; }
        public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Layouts { get; init; } = Array.Empty<string>();
        public string? Format { get; init; }
        public string? TimeZone { get; init; }
        public string? Region { get; init; }
        public bool? Hour24 { get; init; }
        public string? Manufacturer { get; init; }
        public string? Model { get; init; }
        public string? Kind { get; init; }
        public string? Cpu { get; init; }
        public int Cores { get; init; }
        public long RamMb { get; init; }
        public int ScreenWidth { get; init; }
        public int ScreenHeight { get; init; }
        public int ScalePercent { get; init; }
        public int Monitors { get; init; }
        public string? Connection { get; init; }
        public bool PublicIPv6 { get; init; }
        public bool OtherVpn { get; init; }
        /// <summary>WebView2 runtime version.</summary>
        public string? WebView { get; init; }
        public bool? Dark { get; init; }
        public string? Channel { get; init; }
        public IReadOnlyList<string> Apps { get; init; } = Array.Empty<string>();
        public string? DefaultBrowser { get; init; }
        public IReadOnlyList<string> Antivirus { get; init; } = Array.Empty<string>();
    }
}

using System.Text.Json;

namespace TalriRia.Services.LogShip;

/// The single parameter set for log shipping, read from the config. Without a config object
/// it is Off; fields that are missing or invalid take the defaults below.
public sealed record LogShipConfig
{
    public bool Enabled { get; init; }
    public IReadOnlySet<string>? Categories { get; init; }
    public IReadOnlySet<string>? Events { get; init; }
    public IReadOnlySet<string>? Exclude { get; init; }
    public int IntervalMin { get; init; } = 10;
    public int MaxKbDay { get; init; } = 512;
    public string Path { get; init; } = DefaultPath;
    public int BatchLines { get; init; } = 300;
    public int BatchKb { get; init; } = 96;
    public bool ShowInSettings { get; init; }
    public bool Trace { get; init; }

    public static readonly LogShipConfig Off = new();

    public const string DefaultPath = "/client_logs";

    /// Parse from an element. Anything but an object gives Off. Flags are on only when given
    /// as true; numbers are clamped to their range; a path must start with '/' (or debug://
    /// when allowed), be shorter than 200 characters and hold no space.
    public static LogShipConfig Parse(JsonElement? el, bool allowDebugPath = false)
    {
        // Arrays, null and a missing element all give Off rather than a parsed object with
        // defaults.
        if (el is not { ValueKind: JsonValueKind.Object } o)
            return Off;
        string path = DefaultPath;
        if (o.TryGetProperty("path", out var pEl) && pEl.ValueKind == JsonValueKind.String &&
            pEl.GetString() is { } ps &&
            (ps.StartsWith('/') || (allowDebugPath && ps.StartsWith("debug://", StringComparison.Ordinal))) &&
            ps.Length < 200 && !ps.Contains(' '))
            path = ps;
        return new LogShipConfig
        {
            Enabled = Flag("enabled"),
            Categories = Set("categories"), Events = Set("events"), Exclude = Set("exclude"),
            IntervalMin = Num("interval_min", min: 1, max: 1440, def: 10),
            MaxKbDay = Num("max_kb_day", min: 16, max: 65536, def: 512),
            Path = path,
            BatchLines = Num("batch_lines", min: 10, max: 2000, def: 300),
            BatchKb = Num("batch_kb", min: 8, max: 512, def: 96),
            ShowInSettings = Flag("show_in_settings"),
            Trace = Flag("trace")
        };

        // Takes a JSON number or a numeric string and clamps it, so interval_min 0 becomes 1 and
        // 5000 becomes 1440. Text that fails to parse, such as "2.5" or a value past int range,
        // gets the default, not the bound.
        int Num(string k, int def, int min, int max) =>
            Math.Min(max, Math.Max(min, o.TryGetProperty(k, out var e) && Text(e) is { } s
                && int.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var n)
                ? n : def));

        IReadOnlySet<string>? Set(string k)
        {
            if (!o.TryGetProperty(k, out var e) || e.ValueKind != JsonValueKind.Array) return null;
            var s = new HashSet<string>(StringComparer.Ordinal);
            // Entries are trimmed and lowercased, so " VPN " becomes "vpn"; blank entries are
            // dropped.
            foreach (var v in e.EnumerateArray()) if (Text(v)?.Trim().ToLowerInvariant() is { Length: > 0 } t) s.Add(t);
            // An array that ends up empty reads as null, the same as a missing key.
            return s.Count == 0 ? null : s;
        }

        // Only a JSON true or the exact string "true" counts; "True" or 1 stays false.
        bool Flag(string k) =>
            o.TryGetProperty(k, out var f) && Text(f) is "true";
    }

    public static LogShipConfig ParseJson(string json, bool allowDebugPath = false)
    {
        // Blank or malformed JSON gives Off, not the defaults of a parsed object.
        if (string.IsNullOrWhiteSpace(json)) return Off;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return Parse(doc.RootElement.Clone(), allowDebugPath);
        }
        catch { return Off; }
    }

    // Strings, numbers (as their raw text) and booleans read as text; anything else is null.
    private static string? Text(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(), JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => "true", JsonValueKind.False => "false", _ => null };

    /// Maps an event name to its category; the first matching rule wins.
    public static string CategoryOf(string ev) =>
        ev.StartsWith("vpn_", StringComparison.Ordinal) || ev == "sub_verify" ? "vpn"
        : ev.StartsWith("network_", StringComparison.Ordinal) ? "net"
        : ev == "api_error" || ev.StartsWith("host_", StringComparison.Ordinal)
          || ev == "resolver_dead" ? "api"
        : ev.StartsWith("desync", StringComparison.Ordinal) ? "desync"
        : "app";

    /// <summary>
    /// Null sets print as "*" for the include filters and "-" for exclude, and are sorted ordinally
    /// so the output is stable.
    /// </summary>
    public override string ToString() =>
        $"enabled={Enabled} categories={Join(Categories, "*")} events={Join(Events, "*")} exclude={Join(Exclude, "-")} " +
        $"interval_min={IntervalMin} max_kb_day={MaxKbDay} path={Path} batch_lines={BatchLines} batch_kb={BatchKb} trace={Trace}";
    private static string Join(IReadOnlySet<string>? s, string none) => s is null ? none : string.Join(",", s.OrderBy(x => x, StringComparer.Ordinal));
}

using System.Text.Json;

namespace TalriRia.Services.LogShip;

/// <summary>
/// Desync stats report configuration: the report path and its cadence in minutes.
/// </summary>
public sealed record DesyncStatsConfig(string Path, int Minutes)
{
    /// <summary>Resolve profile.desync.stats into a config; null = off (absent, malformed, or an
    /// unsafe path). A numeric or numeric-string stats.minutes is clamped ≤1440; a zero/negative
    /// or unparsable one disables.</summary>
    public static DesyncStatsConfig? FromDesync(JsonElement? desync)
    {
        if (desync is not { ValueKind: JsonValueKind.Object } d) return null;
        if (!d.TryGetProperty("stats", out var stats) || stats.ValueKind != JsonValueKind.Object) return null;
        if (!stats.TryGetProperty("path", out var path) || path.ValueKind != JsonValueKind.String) return null;
        var p = path.GetString() ?? "";
        // The path must start with '/', be under 200 chars and contain no spaces; anything else
        // leaves reporting off.
        if (p.Length == 0 || p[0] != '/' || p.Length >= 200 || p.Contains(' ')) return null;
        // A missing minutes disables reporting rather than falling back to a default.
        if (!stats.TryGetProperty("minutes", out var me)) return null;
        // A fractional number such as 2.5 fails TryGetInt32, reads as 0 and disables.
        var periodMin = me.ValueKind == JsonValueKind.Number && me.TryGetInt32(out var n) ? n
            : me.ValueKind == JsonValueKind.String && int.TryParse(me.GetString(), out var s) ? s : 0;
        if (periodMin <= 0) return null;
        // 1440 minutes is one day; e.g. 5000 is clamped to 1440.
        return new DesyncStatsConfig(p, Math.Min(periodMin, 1440));
    }
}

/// <summary>The schedule state itself — one cadence, one next-due-at.</summary>
public sealed class DesyncStatsSchedule
{
    private DesyncStatsConfig? _cfg;
    private long _due;                      // 0 while off

    /// <summary>Config in effect; null while off.</summary>
    public DesyncStatsConfig? Config => _cfg;
    /// <summary>Next due time (ms).</summary>
    public long DueAt => _due;

    /// <summary>An unchanged config keeps the schedule; a changed one re-anchors to
    /// now+Minutes, and a cleared one turns the schedule off.</summary>
    public void Configure(DesyncStatsConfig? next, long now)
    {
        // Returning early keeps _due, so re-applying the same config on every refresh never
        // postpones a pending report.
        if (next is not null && next == _cfg) return;       // record equality over path+minutes
        _cfg = next;
        // The L suffix forces long arithmetic; at the 1440 cap this adds 86 400 000 ms.
        _due = next is null ? 0 : now + next.Minutes * 60_000L;
    }

    /// <summary>When due, advances the due time one cadence past now and returns the config;
    /// off or not-yet-due → null.</summary>
    public DesyncStatsConfig? TakeDue(long now)
    {
        if (_cfg is null || now < _due) return null;
        // Re-anchors to now rather than the old due time, so a late call skips missed intervals
        // instead of firing a burst.
        _due = now + _cfg.Minutes * 60_000L;
        return _cfg;
    }

    /// <summary>One interval's report body. Pure so tests pin the wire shape without HTTP.
    /// engine_epoch is added only when known.</summary>
    public static Dictionary<string, object?> BuildBody(
        JsonElement stats, string net, LogSession session, long reportSeq, long sentAt, long versionCode,
        string build, long? engineEpoch)
    {
        var body = new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["version_code"] = versionCode,
            ["net"] = net,
            ["session_id"] = session.Id,
            ["started_at"] = session.StartedAt,
            ["report_seq"] = reportSeq,
            ["sent_at"] = sentAt,
            ["stats"] = stats,
            ["build"] = build,
        };
        // An unknown epoch omits the key rather than sending null.
        if (engineEpoch is not null) body["engine_epoch"] = engineEpoch;
        return body;
    }

    /// <summary>Three-bucket network enum from the net_kind value. Unknown input → other.</summary>
    public static string NetOf(JsonElement stats) =>
        (stats.ValueKind == JsonValueKind.Object &&
         stats.TryGetProperty("net_kind", out var k) && k.ValueKind == JsonValueKind.String
            ? k.GetString() ?? "" : "") switch
        {
            "wifi" => "wifi",
            "mobile" or "cell" => "mobile",
            _ => "other",
        };
}

using System.Text.Json;

namespace TalriRia.Services.LogShip;

/// <summary>
/// Desync journal → `desync_*` warn events for the log pipeline. This turns journal entries into
/// discrete, metadata-only events. Pure (no sockets/registry): tests inject json.
/// </summary>
public static class DesyncEventFeed
{
    /// <summary>Journal entries as (ts, ev, msg) triples, oldest-first as the helper writes them.
    /// Malformed/non-object entries are skipped so one bad row can't stall the cursor.</summary>
    public static IReadOnlyList<(long Ts, string Ev, string Msg)> Parse(JsonElement? data)
    {
        var rows = new List<(long, string, string)>();
        try
        {
            // Null or non-object data gives an empty list rather than an error.
            if (data is not { ValueKind: JsonValueKind.Object } d) return rows;
            if (!d.TryGetProperty("events", out var arr) || arr.ValueKind != JsonValueKind.Array) return rows;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-integer ts becomes 0 instead of dropping the row.
                long ts = e.TryGetProperty("ts", out var t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt64(out var l) ? l : 0;
                var ev = e.TryGetProperty("ev", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                var msg = e.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
                // A row without ev is skipped, since ev is what names the event.
                if (ev.Length > 0) rows.Add((ts, ev, msg));
            }
        }
        catch { /* bounded best-effort: a log line must never fail the ship loop */ }
        return rows;
    }

    /// <summary>Journal ev → sanitized `desync_<ev>` event name for the shipped warn row, or null
    /// when the ev has no ASCII letter, digit or underscore. Keeps at most 64 chars.</summary>
    public static string? EventName(string ev)
    {
        var sb = new System.Text.StringBuilder("desync_");
        foreach (var c in ev)
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_') sb.Append(c);
        if (sb.Length == "desync_".Length) return null;
        // The 64-char cap includes the 7-char prefix, so at most 57 chars of ev remain.
        return sb.Length <= 64 ? sb.ToString() : sb.ToString(0, 64);
    }

    /// <summary>Reduced network class line. Values only, no raw interface/GUID/SSID/profile
    /// strings. Resolved from the nested stats object (or a flat payload). Null when the helper
    /// didn't emit net_kind.</summary>
    public static string? NetClassLine(JsonElement? status)
    {
        if (status is not { ValueKind: JsonValueKind.Object } root) return null;
        // Falls back to the top level when there is no nested stats object, so both payload shapes
        // resolve.
        var stats = root.TryGetProperty("stats", out var st) && st.ValueKind == JsonValueKind.Object ? st : root;
        if (!stats.TryGetProperty("net_kind", out var kind) || kind.ValueKind != JsonValueKind.String) return null;
        bool Flag(string key) => stats.TryGetProperty(key, out var f) && f.ValueKind == JsonValueKind.True;
        string src = stats.TryGetProperty("net_src", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() ?? "" : "";
        return $"kind={kind.GetString()} metered={(Flag("net_metered") ? 1 : 0)} hotspot={(Flag("net_hotspot") ? 1 : 0)}" +
               $" src={(src.Length > 0 ? src.Replace(' ', '_') : "-")}";
    }

    /// <summary>Whether the desync engine is actually running right now: true only when the
    /// status reports both enabled and engine_running as true.</summary>
    public static bool BypassActive(JsonElement? status)
    {
        // An enabled status without engine_running, or with any non-true value there, reports
        // inactive.
        if (status is { ValueKind: JsonValueKind.Object } e &&
            e.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True &&
            e.TryGetProperty("engine_running", out var running))
            return running.ValueKind == JsonValueKind.True;
        return false;
    }
}
